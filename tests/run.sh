#!/usr/bin/env bash
# Builds the whole solution and the C stand-ins, then runs all the tests. The serial tests need
# stubs/ptyserial preloaded (pseudo-terminals have no modem lines) and socat for the pty pairs;
# the USB tests find the stubs/ftd2xx driver through LD_LIBRARY_PATH.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
gcc -shared -fPIC -O2 -o stubs/ftd2xx/libftd2xx.so stubs/ftd2xx/ftd2xx.c
cp stubs/ftd2xx/libftd2xx.so stubs/ftd2xx/libftchipid.so
dotnet build HandyCAN3.sln
LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so" LD_LIBRARY_PATH="$PWD/stubs/ftd2xx" dotnet test tests/Quanetia.Hardware.Tests --no-build
