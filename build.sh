#!/usr/bin/env bash
# Builds every program and the stand-ins in stubs/ into build/, then runs the tests under Xvfb.
# "bash build.sh" builds and tests; "bash build.sh --sem-testes" only builds.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build/ImprimirRaw
gcc -shared -fPIC -O2 -Wall -o build/ImprimirRaw/libwinspool.drv.so stubs/spooler/winspool.c
dotnet build -nologo -v q 003_NorlatiaImprimirRaw/ImprimirRaw/ImprimirRaw.csproj
dotnet build -nologo -v q 002_NorlatiaSuporte/Suporte/Suporte.csproj
if [ "${1:-}" != "--sem-testes" ]; then
  xvfb-run -a dotnet test -nologo tests/Norlatia.Testes.csproj
fi
