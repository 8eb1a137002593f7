#!/usr/bin/env bash
# Builds everything in the solution (native stand-ins included) and runs every test.
# Needs what .ci/run installs (dotnet SDK, mono, gcc, postgresql, xvfb, dcmtk, redis-server).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
make -s -C stubs/native
bash scripts/postgres.sh start
dotnet build GalneZo.sln -nologo -v q
dotnet test GalneZo.sln --no-build -nologo -v q
