#!/usr/bin/env bash
# Builds everything in the solution (native stand-ins included) and runs every test.
# Needs what .ci/run installs (dotnet SDK, mono, gcc, postgresql, xvfb, dcmtk, redis-server).
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/native
# The local S3 replacement (npm s3rver) the web server's S3 tests talk to.
[ -d stubs/s3/node_modules ] || npm ci --prefix stubs/s3 --no-audit --no-fund >/dev/null
bash scripts/postgres.sh start
dotnet build GalneZo.sln -nologo -v q
log=$(mktemp)
set +e
xvfb-run -a dotnet test GalneZo.sln --no-build -nologo -v q --logger "console;verbosity=minimal" 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
# One closing line for the whole run.
grep -oE "Failed: +[0-9]+, Passed: +[0-9]+" "$log" |
  awk '{f+=$2; p+=$4} END {printf "%d passed, %d failed\n", p, f}'
exit "$status"
