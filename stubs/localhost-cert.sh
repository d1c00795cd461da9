#!/usr/bin/env bash
# Makes a self-signed certificate for localhost in DIR (localhost.crt, localhost.key) for the
# authentication service stand-in, and makes the system and Mono trust it (run as root).
# Usage: bash stubs/localhost-cert.sh DIR
set -euo pipefail
dir=$1
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/valnovan-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
