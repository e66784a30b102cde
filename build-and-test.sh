#!/usr/bin/env bash
# Builds the whole solution (restoring packages), then runs the tests under Mono
# in a loopback-only network namespace, with an Xvfb display for Windows Forms.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build EmbeddedSuite.sln -nologo -v:q
log=$(mktemp)
status=0
unshare -n sh -c 'ip link set lo up && xvfb-run -a dotnet test EmbeddedSuite.sln --no-build -nologo -v:q' 2>&1 | tee "$log" || status=$?
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' "$log"
rm -f "$log"
exit $status
