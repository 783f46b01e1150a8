#!/usr/bin/env bash
# Installs what is missing, builds everything and runs all tests under Xvfb.
set -e
cd "$(dirname "$0")"
source stubs/setup.sh
dotnet build SoundLoader.slnx
LD_PRELOAD="$PTYSHIM" xvfb-run -a dotnet test SoundLoader.slnx --no-build
