#!/usr/bin/env bash
# Starts the HandyCAN3 window on $DISPLAY with the serial stand-ins in place of a cable and unit:
# a socat pty pair whose program end is /dev/ttyUSB0 (root is needed to link it there, since
# Mono lists only /dev/ttyS*, /dev/ttyUSB* and /dev/ttyACM*), stubs/HandyCAN3Device on the
# other end, and stubs/ptyserial preloaded. Arguments go to the device stand-in, for example
#   bash stubs/start-handycan3.sh --flash-out /tmp/flash.bin --xmodem-out /tmp/cantrak.bin
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -o stubs/ptyserial/libptyserial.so stubs/ptyserial/ptyserial.c -ldl
dotnet build HandyCAN3.sln -v quiet -nologo
export LD_PRELOAD="$PWD/stubs/ptyserial/libptyserial.so"
device=/tmp/handycan3-device
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link=$device &
trap 'kill $(jobs -p) 2> /dev/null' EXIT
while [ ! -e /dev/ttyUSB0 ] || [ ! -e $device ]; do sleep 0.1; done
mono stubs/HandyCAN3Device/bin/Debug/net48/HandyCAN3Device.exe --port $device "$@" &
cd HandyCAN3/bin/Debug/net48
mono HandyCAN3.exe
