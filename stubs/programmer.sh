#!/bin/sh
# Starts the programmer's stand-in (not part of the program) behind a pty at /dev/ttyACM0:
#   stubs/programmer.sh mini|2.0 CARTRIDGE_IMAGE SAVE_IMAGE [BOARD: N64 retail|gameshark, SNES retail|erasefail, GB erasefail, GBA blaster]
set -e
cd "$(dirname "$0")"
dotnet build Programmer/Programmer.csproj -nologo -v q
exec socat PTY,link=/dev/ttyACM0,raw,echo=0 "EXEC:dotnet $PWD/Programmer/bin/Debug/net10.0/Programmer.dll $1 $(realpath "$2") $(realpath "$3")${4:+ $4}"
