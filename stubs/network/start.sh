#!/usr/bin/env bash
# Starts the WHOIS and external-IP stand-ins for trying the network tab. Meant for a disposable
# machine only: it points the host names LSTools uses at this machine in /etc/hosts, makes a
# certificate for the external-IP names and adds it to Mono's trusted store (cert-sync), then runs
# both servers in the background (ports 43 and 443, so it runs as root). Logs: $STATE/*.log.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
STATE=${STATE:-/tmp/pelmevia-network-stubs}
mkdir -p "$STATE"

map() { grep -qE "[[:space:]]$2\$" /etc/hosts || echo "$1 $2" >> /etc/hosts; }
for name in whois.iana.org api.ipify.org ifconfig.me icanhazip.com; do map 127.0.0.1 "$name"; done
map 127.0.0.2 whois.nic.test

if [ ! -f "$STATE/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=PelmeVia external-IP stand-in" \
        -addext "subjectAltName=DNS:api.ipify.org,DNS:ifconfig.me,DNS:icanhazip.com" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$STATE/key.pem" -out "$STATE/cert.pem" 2>/dev/null
    cert-sync --quiet "$STATE/cert.pem"
fi

python3 "$here/whois_server.py" "$here/whois-records.txt" > "$STATE/whois.log" 2>&1 &
python3 "$here/external_ip_server.py" "$STATE/cert.pem" "$STATE/key.pem" > "$STATE/external-ip.log" 2>&1 &
sleep 1
cat "$STATE/whois.log" "$STATE/external-ip.log"
