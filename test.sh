#!/bin/sh
# Builds the program, its stand-ins and the tests, and runs the tests under Xvfb with the pty shim
# preloaded (see README). Extra arguments go to dotnet test, e.g. --filter NesDump.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyshim/libptyshim.so stubs/ptyshim/ptyshim.c -ldl
LD_PRELOAD="$PWD/stubs/ptyshim/libptyshim.so" MONO_IOMAP=all ALSA_CONFIG_PATH="$PWD/stubs/alsa/asound.conf" xvfb-run -a dotnet test tests/RetroBlaster.Tests "$@"
