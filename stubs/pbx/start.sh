#!/bin/bash
# Starts the stand-in SIP server (Kamailio with kamailio.cfg, 127.0.0.1:5060 UDP+TCP) and the
# stand-in TURN/STUN server (coturn with turnserver.conf, 127.0.0.1:3478) in the background,
# unless they already run. Logs: /tmp/evsalin-kamailio.log, /tmp/evsalin-turn.log. Run as root.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
sip_up() { (exec 3<>/dev/tcp/127.0.0.1/5060) 2>/dev/null; }
turn_up() { timeout 1 turnutils_stunclient 127.0.0.1 >/dev/null 2>&1; }

if ! sip_up; then
    mkdir -p /run/kamailio
    setsid kamailio -f "$dir/kamailio.cfg" -DD -E >>/tmp/evsalin-kamailio.log 2>&1 </dev/null &
    echo $! >/tmp/evsalin-kamailio.pid
fi
if ! turn_up; then
    setsid turnserver -c "$dir/turnserver.conf" >/dev/null 2>&1 </dev/null &
fi

for i in $(seq 50); do
    sip_up && turn_up && exit 0
    sleep 0.2
done
echo "stubs/pbx/start.sh: Kamailio or coturn did not come up (see /tmp/evsalin-kamailio.log, /tmp/evsalin-turn.log)" >&2
exit 1
