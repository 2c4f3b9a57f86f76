#!/usr/bin/env bash
# Starts the portal stand-in (PortalStandIn/Program.cs) on https://localhost:${PORT:-5443} with the
# sample client (stubs/sample-client) and the sample launcher update 2.1.0 (stubs/sample-update).
set -euo pipefail
cd "$(dirname "$0")"
bash make-cert.sh
dotnet build PortalStandIn -c Release -v q -nologo >/dev/null
exec dotnet PortalStandIn/bin/Release/net10.0/PortalStandIn.dll --port "${PORT:-5443}" \
  --cert "$PWD/cert/localhost.pem" --key "$PWD/cert/localhost.key" \
  --client "$PWD/sample-client" --update "$PWD/sample-update" --update-version 2.1.0 "$@"
