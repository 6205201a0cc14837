#!/bin/bash
# Builds everything, starts what the tests need (Xvfb, clamd), runs the tests from the shared working
# folder ./work and prints "N passed, N failed".
set -u
cd "$(dirname "$0")"
ROOT="$PWD"
RUNNER=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

dotnet build DORMEVEL.slnx -nologo -v q || exit 1

export PATH="$ROOT/stubs:$PATH"
# A fresh shared working folder, with the art the program loads from its Windows path.
rm -rf work && mkdir -p work/home/Desktop work/home/Documents work/home/Downloads
# The user's profile in the Windows profiles folder, where the quick scan looks for it.
mkdir -p 'work/C:\Users' && ln -s "$ROOT/work/home" 'work/C:\Users'/"$(id -un)"
# The install folder the updater fills, and the same path as nested folders, where Mono starts the updated program.
mkdir -p 'work/C:\Program Files\SecureNxG' 'work/C:/Program Files/SecureNxG'
cp 002_DORMEVELWinForms/icon.png 'work/C:\ProgramData\SecureNxG\Icon\icon.png'
# The programs' user folders (Desktop, Documents, the Mono registry) live in the working folder too.
export HOME="$ROOT/work/home" TMPDIR="$ROOT/work/tmp" MONO_REGISTRY_PATH="$ROOT/work/registry"
mkdir -p "$TMPDIR"
# Mono's registry holds only what is written to it: the USB storage driver's key, as every Windows has it.
USBSTOR="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/usbstor"
mkdir -p "$USBSTOR" && printf '<values>\n<value name="Start"\ntype="int">3</value>\n</values>\n' > "$USBSTOR/values.xml"

PIDS=()
cleanup() {
    [ -f "$ROOT/work/SecureNxGService.lock" ] && kill "$(cat "$ROOT/work/SecureNxGService.lock")" 2>/dev/null
    pkill -f "mono-service.exe -d:$ROOT/work" 2>/dev/null    # also one the updater has just started again
    for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null; done
    pkill -f "clamd -c $ROOT/work/clamd.conf" 2>/dev/null
    pkill -f "ManagementServer.dll 5080 $ROOT/work/server" 2>/dev/null
}
trap cleanup EXIT

# A display for the windows, with a window manager (minimising to the tray needs one).
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
    PIDS+=($!)
    export DISPLAY=:99
    sleep 1
    openbox >/dev/null 2>&1 &
    PIDS+=($!)
fi

# clamd with the project's config and test signatures; started again if the program stops it.
{ cat Tests/data/clamd.conf; echo "DatabaseDirectory $ROOT/Tests/data/clamav"; } > work/clamd.conf
(while true; do clamd -c "$ROOT/work/clamd.conf" >/dev/null 2>&1; sleep 1; done) &
PIDS+=($!)
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/3311) 2>/dev/null && break; sleep 1; done

# The management server stand-in on this machine, with a copy of its data files; the program's api.url points at it.
cp -r stubs/Server/data work/server
dotnet stubs/Server/bin/Debug/net10.0/ManagementServer.dll 5080 "$ROOT/work/server" >/dev/null 2>&1 &
PIDS+=($!); disown
echo "http://127.0.0.1:5080/" > 'work/C:\ProgramData\SecureMelraRo\api.url'
for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 1; done

# The service, run by mono-service from the shared working folder under the name the updater stops and starts.
mono-service -d:"$ROOT/work" -l:"$ROOT/work/SecureNxGService.lock" "$ROOT/001_DORMEVELServiceWrapper/bin/Debug/net48/DORMEVEL.ServiceWrapper.exe"

cd work
mono "$RUNNER" "$ROOT/Tests/bin/Debug/net48/DORMEVEL.Tests.exe" -noshadow ${XUNIT_ARGS:-} | tee "$ROOT/work/xunit.out"
status=${PIPESTATUS[0]}

summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$ROOT/work/xunit.out" | tail -1)
if [ -z "$summary" ]; then echo "Tests: 0 passed, 1 failed"; exit 1; fi
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "Tests: $((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
