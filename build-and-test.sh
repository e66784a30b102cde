#!/usr/bin/env bash
# Builds the whole solution (restoring packages), then runs the tests under Mono
# in a loopback-only network namespace.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build EmbeddedSuite.sln -nologo -v:q
unshare -n sh -c 'ip link set lo up && dotnet test EmbeddedSuite.sln --no-build -nologo -v:q'
