#!/bin/bash
# The README's test command: builds everything and runs the tests under mono.
# MariaDB must be running (root through its socket); the tests make and drop their own databases.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Narnia.sln -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/Narnia.Tests/bin/Narnia.Tests.dll -parallel none "$@"
