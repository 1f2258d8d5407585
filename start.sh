#!/bin/sh
# Starts BuildBinary.exe under mono in the folder given (by default its output folder, which holds
# Setting.ini), with the kernel32 stand-in preloaded and the BuildConsole stand-in on PATH.
root=$(cd "$(dirname "$0")" && pwd)
out="$root/BuildBinary/bin/Debug/net48"
cd "${1:-$out}" || exit 1
LD_PRELOAD="$root/stubs/kernel32/kernel32.so" PATH="$root/stubs:$PATH" exec mono "$out/BuildBinary.exe"
