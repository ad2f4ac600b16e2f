#!/usr/bin/env bash
# The README's start command: sets up the stand-ins, places the user32/kernel32 stand-ins and their
# dllmap beside Brasserie.exe, then runs the launcher under Mono with the switches given (under
# Xvfb when there is no display).
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd); out=$stubs/../src/bin/Debug/net48
bash "$stubs/setup.sh"
cp "$stubs/build/libuser32.so" "$stubs/build/libkernel32.so" "$stubs/Brasserie.exe.config" "$out/"
export PATH="$stubs/bin:$PATH" LD_PRELOAD="$stubs/build/libwinexec.so"
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a mono "$out/Brasserie.exe" "$@"
exec mono "$out/Brasserie.exe" "$@"
