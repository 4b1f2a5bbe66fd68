#!/usr/bin/env bash
# Setup, build the solution, run both test suites, then print one closing line for both:
# "N passed, N failed". Exits non-zero on a build error or any failed test.
set -uo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"
bash scripts/setup.sh || exit 1
# The solution build also makes the server stand-in (stubs/Server) that the tray suite starts on a
# free localhost port.
dotnet build RemotelyAgent.sln -nologo -v q || { echo "build failed"; exit 1; }

passed=0
failed=0
status=0

runner="$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe | head -n 1)"
tray_out="$(mktemp)"
# The tray keeps its state under XDG_DATA_HOME: a new folder for each run. A hung run ends
# after 15 minutes and fails.
XDG_DATA_HOME="$(mktemp -d)" timeout 900 xvfb-run -a mono "$runner" tests/AgentTray.Tests/bin/Debug/net48/AgentTray.Tests.dll -noshadow -parallel none 2>&1 | tee "$tray_out"
[ "${PIPESTATUS[0]}" -eq 0 ] || status=1
# xunit.console closes with "=== TEST EXECUTION SUMMARY ===" and "Total: N, Errors: N, Failed: N, Skipped: N".
summary="$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$tray_out" | tail -n 1)"
if [ -z "$summary" ]; then
    status=1
else
    total="$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")"
    errors="$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")"
    tray_failed="$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")"
    skipped="$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")"
    passed=$((passed + total - tray_failed - skipped))
    failed=$((failed + tray_failed + errors))
fi

ui_out="$(mktemp)"
timeout 900 dotnet test tests/DesktopUI.Tests/DesktopUI.Tests.csproj --no-build -nologo 2>&1 | tee "$ui_out"
[ "${PIPESTATUS[0]}" -eq 0 ] || status=1
summary="$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$ui_out" | tail -n 1)"
if [ -z "$summary" ]; then
    status=1
else
    failed=$((failed + $(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary")))
    passed=$((passed + $(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")))
fi

[ "$failed" -eq 0 ] || status=1
echo "$passed passed, $failed failed"
exit "$status"
