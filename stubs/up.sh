#!/usr/bin/env bash
# Brings up the stand-ins EvsaLin talks to on this machine (run as root; safe to run again):
# the SIP server (Kamailio) and the TURN/STUN server (coturn) from stubs/pbx, and the provisioning,
# CallTrust and update stand-in from stubs/ProvisioningServer. Also makes the microphone file the
# SDL "disk" audio driver reads (a 440 Hz tone) for runs of the program.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/pbx/start.sh"
bash "$here/ProvisioningServer/start.sh"
if [ ! -s /tmp/evsalin-mic.raw ]; then
  python3 -c "
import math, struct, sys
sys.stdout.buffer.write(b''.join(struct.pack('<h', int(8000 * math.sin(2 * math.pi * 440 * n / 8000))) for n in range(8000 * 600)))
" > /tmp/evsalin-mic.raw
fi
