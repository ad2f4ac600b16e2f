#!/usr/bin/env bash
# The README's test command (as root): sets up the stand-ins, builds the tests, places the
# user32/kernel32 stand-ins beside the tests' Brasserie.exe (and on LD_LIBRARY_PATH, since xunit
# loads a shadow copy of it) and runs the tests under Xvfb with a data folder of their own.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd); out=$stubs/../tests/bin/Debug/net48
bash "$stubs/setup.sh"
dotnet build "$stubs/../tests" -nologo -v q
cp "$stubs/build/libuser32.so" "$stubs/build/libkernel32.so" "$stubs/Brasserie.exe.config" "$out/"
data=$(mktemp -d)
export PATH="$stubs/bin:$PATH" LD_LIBRARY_PATH="$out" LD_PRELOAD="$stubs/build/libwinexec.so" XDG_DATA_HOME="$data" EXPLORER_LOG="$data/explorer.log" STANDIN_DATA="$stubs/build/data"
xvfb-run -a dotnet test "$stubs/../tests" --no-build 2>&1 | tee "$data/test.log" || true
passed=$(grep -oP 'Passed:\s+\K[0-9]+' "$data/test.log" | tail -1); failed=$(grep -oP 'Failed:\s+\K[0-9]+' "$data/test.log" | tail -1)
rm -rf "$data"
echo "${passed:-0} passed, ${failed:-1} failed"
[ "${failed:-1}" = 0 ] && [ "${passed:-0}" -gt 0 ]
