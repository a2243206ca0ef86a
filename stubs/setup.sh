#!/bin/bash
# Stand-in setup, run once as root on a new machine: points the service's host names and the VPN
# server's probe address at this machine, makes Mono trust the API stand-in's certificate, and puts
# the AmneziaWG engine, sc.exe and schtasks.exe stand-ins where the program looks for them.
set -eu
here="$(cd "$(dirname "$0")" && pwd)"; state="${TMPDIR:-/tmp}"; state="${state%/}/bravaro-stand-in"
hosts="entry.service-host.example www.service.example"
mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=entry.service-host.example" \
        -addext "subjectAltName=$(printf 'DNS:%s,' $hosts | sed 's/,$//')" \
        -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$state/cert.pem"
for host in $hosts; do grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts; done
ip addr show dev lo | grep -q 203.0.113.10/32 || ip addr add 203.0.113.10/32 dev lo
ln -sf "$here/sc.exe" /usr/local/bin/sc.exe
ln -sf "$here/schtasks.exe" /usr/local/bin/schtasks.exe
ln -sfn "$here/AmneziaWG" "$here/../AmneziaWG"
