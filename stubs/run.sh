#!/usr/bin/env bash
# Stand-in for Windows: builds the stand-in library (winapi.c) and starts the built program
# under Mono with the options given, e.g. stubs/run.sh --fake-battery.
# Mono looks kernel32.dll up in the process itself, so the library is preloaded; the other
# DLL names (ntdll, setupapi, powrprof, user32) resolve through links lib<name>.so in stubs/lib.
# There is no libpdh.so: the program then reads no GPU or disk counters.
# The batteries come from LANMELIO_POWER_SUPPLY (default /sys/class/power_supply); the sounds
# go to a silent device (alsa.conf).
# Without a DISPLAY it runs under xvfb-run.
set -e
here=$(cd "$(dirname "$0")" && pwd)
lib="$here/lib"
BIN=${EXTENDER_EXE:-$here/../src/bin/Debug/net48/BatteryLifeExtender.exe}

mkdir -p "$lib"
if [ ! -f "$lib/libwinstub.so" ] || [ "$here/winapi.c" -nt "$lib/libwinstub.so" ]; then
  gcc -shared -fPIC -O2 -o "$lib/libwinstub.so" "$here/winapi.c"
fi
for name in ntdll setupapi powrprof user32; do
  ln -sf libwinstub.so "$lib/lib$name.so"
done

export LANMELIO_WINDOWS_INI=${LANMELIO_WINDOWS_INI:-$here/windows.ini}
export ALSA_CONFIG_PATH=${ALSA_CONFIG_PATH:-$here/alsa.conf}
export LD_PRELOAD="$lib/libwinstub.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all

if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a -s "-screen 0 1400x1000x24" mono "$BIN" "$@"
fi
exec mono "$BIN" "$@"
