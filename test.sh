#!/usr/bin/env bash
# Builds every part (App1.Core for both of its targets, its example, the setup program) and runs
# every test; exits non-zero on any failure.
set -uo pipefail
cd "$(dirname "$0")"
root=$(pwd)
logs=$(mktemp -d)
trap 'rm -rf "$logs"' EXIT

set -e
dotnet build 002_App1Core/src -nologo -v q
dotnet build 002_App1Core/example -nologo -v q
dotnet build 001_part/tests -nologo -v q
set +e

status=0
dotnet test 002_App1Core/tests -nologo 2>&1 | tee "$logs/core.log" || status=1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
stubs/windows-host.sh mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  "$root/001_part/tests/bin/Debug/net48/Setup.Tests.dll" 2>&1 | tee "$logs/setup.log" || status=1

passed=$(( $(sed -n 's/.*Passed: *\([0-9]*\).*/\1/p' "$logs/core.log" | head -1) + 0 ))
failed=$(( $(sed -n 's/.*Failed: *\([0-9]*\).*/\1/p' "$logs/core.log" | head -1) + 0 ))
summary=$(sed -n 's/.*Total: *\([0-9]*\), Errors: *\([0-9]*\), Failed: *\([0-9]*\).*/\1 \2 \3/p' "$logs/setup.log")
if [ -n "$summary" ]; then
  set -- $summary
  passed=$((passed + $1 - $2 - $3)); failed=$((failed + $2 + $3))
else
  status=1
fi
echo "tests: $passed passed, $failed failed"
[ "$failed" -eq 0 ] || status=1
exit $status
