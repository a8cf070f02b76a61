#!/bin/bash
# The README's test command: builds everything and runs the tests under mono.
# MariaDB must be running (root through its socket); the tests make and drop their own databases.
# The tests run in the runner's own application domain (-noappdomain): unloading a second domain
# can leave Mono's timer thread spinning at exit.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Narnia.sln -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
log=$(mktemp)
status=0
timeout -k 10 2400 mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/Narnia.Tests/bin/Narnia.Tests.dll -parallel none -noappdomain "$@" | tee "$log" || status=$?
# the closing line in the plain form: N passed, N failed
summary=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1)
[ -n "$summary" ] && awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }' <<< "$summary"
# Mono may abort its timer thread at exit after the summary ("Thread was being aborted"), which fails the
# runner's exit code; when every test ran and passed, the summary decides
[ "$status" -ne 0 ] && [ -n "$summary" ] && awk '{ exit !($1 > 0 && $2 + $3 == 0) }' <<< "$summary" && status=0
rm -f "$log"
exit $status
