#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono, with a registry of the run's own; the
# wizard test needs a display, so without one the tests run under Xvfb.
set -eu
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a "$0" "$@"
fi
mkdir -p run/test-registry
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/run/test-registry"
dotnet build TivoOffload.slnx
dotnet test TivoOffload.slnx "$@" 2>&1 | tee run/test.log
status=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' run/test.log
exit $status
