#!/bin/bash
# Starts the provisioning stand-in (for https://provisioning.softphone.example) in the background
# unless it already answers on 127.0.0.1:443. Run as root. Log: /tmp/evsalin-provisioning/server.log
set -e
here="$(cd "$(dirname "$0")" && pwd)"
run=/tmp/evsalin-provisioning
bash "$here/setup.sh"
mkdir -p "$run"

answers() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
answers && exit 0

dotnet build "$here/ProvisioningServer.csproj" -o "$run/bin" -nologo -v q >"$run/build.log" 2>&1 \
    || dotnet build "$here/ProvisioningServer.csproj" -o "$run/bin" -nologo -v q >"$run/build.log" 2>&1 \
    || { cat "$run/build.log"; exit 1; }
cd "$here"
setsid dotnet "$run/bin/ProvisioningServer.dll" >"$run/server.log" 2>&1 < /dev/null &
echo $! > "$run/server.pid"

for _ in $(seq 60); do
    answers && exit 0
    kill -0 "$(cat "$run/server.pid")" 2>/dev/null || break
    sleep 0.5
done
echo "the provisioning stand-in did not start; see $run/server.log" >&2
cat "$run/server.log" >&2
exit 1
