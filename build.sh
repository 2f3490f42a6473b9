#!/usr/bin/env bash
# Builds the stand-ins in stubs/ and the projects, then runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/lib
gcc -shared -fPIC -O2 -Wall -o stubs/lib/libftd2xx.so stubs/ftd2xx/ftd2xx.c -lpthread
gcc -shared -fPIC -O2 -Wall -o stubs/lib/libuser32.so stubs/user32/user32.c
dotnet build SellaLia.slnx
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
xvfb-run -a dotnet test tests/SellaLia.Tests/SellaLia.Tests.csproj --no-build "$@"
