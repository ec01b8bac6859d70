#!/bin/sh
# Builds and starts the program with Mono, under Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyshim/libptyshim.so stubs/ptyshim/ptyshim.c -ldl
dotnet build src/RetroBlaster.csproj -nologo -v q
export LD_PRELOAD="$PWD/stubs/ptyshim/libptyshim.so" MONO_IOMAP=all ALSA_CONFIG_PATH="$PWD/stubs/alsa/asound.conf"
if [ -n "$DISPLAY" ]; then
    exec mono src/bin/Debug/net48/RetroBlaster.exe
else
    exec xvfb-run -a mono src/bin/Debug/net48/RetroBlaster.exe
fi
