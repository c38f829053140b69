#!/bin/sh
# Builds both programs into out/ and runs the tests under Mono inside a virtual X display.
set -e
cd "$(dirname "$0")"
dotnet build Updater/Updater.csproj -nologo -v q
dotnet build tests/Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/out/Tests.dll -noappdomain -parallel none -xml tests/out/results.xml && status=0 || status=$?
# The runner's counts as one plain line.
sed -n 's/.*<assembly [^>]*total="\([0-9]*\)" passed="\([0-9]*\)" failed="\([0-9]*\)" skipped="\([0-9]*\)".*/\2 passed, \3 failed, \4 skipped/p' tests/out/results.xml
exit $status
