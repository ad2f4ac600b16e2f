#!/usr/bin/env bash
# The README's test command: installs what the tests need, builds, and runs them under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth libgdiplus ca-certificates-mono fonts-nanum
dotnet build tests
xvfb-run -a dotnet test tests --no-build 2>&1 | tee /tmp/brasserie-test.log || true
passed=$(grep -oP 'Passed:\s+\K[0-9]+' /tmp/brasserie-test.log | tail -1); failed=$(grep -oP 'Failed:\s+\K[0-9]+' /tmp/brasserie-test.log | tail -1)
echo "${passed:-0} passed, ${failed:-1} failed"
[ "${failed:-1}" = 0 ] && [ "${passed:-0}" -gt 0 ]
