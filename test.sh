#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono, with a registry of the run's own.
set -eu
cd "$(dirname "$0")"
mkdir -p run/registry
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/run/registry"
dotnet test TivoOffload.slnx "$@" 2>&1 | tee run/test.log
status=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' run/test.log
exit $status
