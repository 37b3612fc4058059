#!/bin/bash
# Stand-in setup for the GarreTix provisioning server (https://provisioning.softphone.example):
# points the fixed host name at this machine and makes the system trust a certificate for it.
# Run as root; safe to run again. The certificate lives outside the repo.
set -e
name=provisioning.softphone.example
dir=/var/lib/evsalin-stubs

grep -q " $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts

mkdir -p "$dir"
if [ ! -f "$dir/provisioning.crt" ] || [ ! -f "$dir/provisioning.key" ]; then
    openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 3650 \
        -subj "/CN=$name" -addext "subjectAltName=DNS:$name" \
        -keyout "$dir/provisioning.key" -out "$dir/provisioning.crt" 2>/dev/null
fi

if ! cmp -s "$dir/provisioning.crt" /usr/local/share/ca-certificates/evsalin-provisioning.crt; then
    cp "$dir/provisioning.crt" /usr/local/share/ca-certificates/evsalin-provisioning.crt
    update-ca-certificates >/dev/null
fi
