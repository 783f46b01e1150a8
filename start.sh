#!/usr/bin/env bash
# Builds the program and starts its window (under Xvfb where there is no display).
set -e
cd "$(dirname "$0")"
source stubs/setup.sh
dotnet build SoundLoader.slnx
run=""
[ -n "$DISPLAY" ] || run="xvfb-run -a"
$run mono 002_part/bin/Debug/net48/SoundLoader.exe
