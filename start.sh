#!/usr/bin/env bash
# Builds everything, makes the pty pair (COM7 for the program, device7 for the device), starts the
# device stand-in at address 1 on device7 and then the program's window (under Xvfb where there is
# no display), all with the serial shim. Everything it started ends with the window.
set -e
cd "$(dirname "$0")"
source stubs/setup.sh
dotnet build SoundLoader.slnx
socat pty,raw,echo=0,link=COM7 pty,raw,echo=0,link=device7 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e COM7 ] || [ ! -e device7 ]; do sleep 0.1; done
export LD_PRELOAD="$PTYSHIM"
mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe device7 1 &
run=""
[ -n "$DISPLAY" ] || run="xvfb-run -a"
$run mono SoundLoader/bin/Debug/net48/SoundLoader.exe
