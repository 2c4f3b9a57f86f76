#!/usr/bin/env bash
# Builds the whole solution and runs every test under Mono. Each test project starts the portal
# stand-in itself (tests/Shared/StandIn.cs) and stops it after; this script first makes the
# stand-in's certificate and has Mono trust it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/make-cert.sh
dotnet build SybeMex.sln -nologo
dotnet test SybeMex.sln --no-build -nologo
