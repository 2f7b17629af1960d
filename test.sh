#!/bin/bash
# Builds everything and runs the tests under Mono (the database stand-in must be running: stubs/sqlserver/start.sh).
set -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Mimerex.slnx -nologo -v q -clp:NoSummary || exit 1
dotnet test Mimerex.slnx --no-build -nologo --logger "console;verbosity=normal" 2>&1 | tee .test.log
status=${PIPESTATUS[0]}
# The runner's summary line, as plain counts.
passed=$(grep -E '^ +Passed: +[0-9]+' .test.log | tail -1 | grep -oE '[0-9]+')
failed=$(grep -E '^ +Failed: +[0-9]+' .test.log | tail -1 | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
rm -f .test.log
exit $status
