#!/usr/bin/env bash
# Builds the whole solution and the C stand-ins, then runs all the tests. The serial tests need
# stubs/ptyserial preloaded (pseudo-terminals have no modem lines) and socat for the pty pairs.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
dotnet build HandyCAN3.sln
LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so" dotnet test tests/Quanetia.Hardware.Tests --no-build
