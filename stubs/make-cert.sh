#!/usr/bin/env bash
# Makes the portal stand-in's self-signed certificate for localhost (once, in stubs/cert/) and has
# Mono trust it, so that the launcher and WebHandler reach the stand-in over HTTPS.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p cert
if [ ! -f cert/localhost.pem ]; then
  # The subject differs from one checkout to the next: Mono's store files certificates by subject
  # hash, and a new certificate under the hash of an older one would not be trusted.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=Portal stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost" -keyout cert/localhost.key -out cert/localhost.pem 2>/dev/null
fi
cert-sync --user cert/localhost.pem >/dev/null
