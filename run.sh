#!/usr/bin/env bash
# Starts the API stand-in (stubs/ZenveVan.ApiStub) on port 5080, waits until it answers, runs the
# client, and stops the stand-in when the client exits. Without a display: xvfb-run -a ./run.sh
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/ZenveVan.ApiStub -v q -nologo
dotnet build src -v q -nologo
dotnet stubs/ZenveVan.ApiStub/bin/Debug/net10.0/ZenveVan.ApiStub.dll --urls http://localhost:5080 &
stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  curl -fs http://localhost:5080/health >/dev/null 2>&1 && break
  sleep 0.5
done
dotnet src/bin/Debug/net10.0/ZenveVan.dll "$@"
