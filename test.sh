#!/bin/bash
# Builds everything, starts what the tests need, runs the tests from the shared working folder ./work
# and prints "N passed, N failed".
set -u
cd "$(dirname "$0")"
ROOT="$PWD"

dotnet build DORMEVEL.slnx -nologo -v q || exit 1

export PATH="$ROOT/stubs:$PATH"
# A fresh shared working folder, with the art the program loads from its Windows path.
rm -rf work && mkdir work
cp 002_DORMEVELWinForms/icon.png 'work/C:\ProgramData\SecureNxG\Icon\icon.png'

# A display for the windows.
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
    XVFB=$!
    export DISPLAY=:99
    sleep 1
fi

cd work
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    "$ROOT/Tests/bin/Debug/net48/DORMEVEL.Tests.dll" -noshadow | tee "$ROOT/work/xunit.out"
status=${PIPESTATUS[0]}

[ -n "${XVFB:-}" ] && kill "$XVFB" 2>/dev/null
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$ROOT/work/xunit.out" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then echo "Tests: 0 passed, 1 failed"; exit 1; fi
echo "Tests: $((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
