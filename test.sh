#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests under Mono.
set -uo pipefail
. "$(dirname "$0")/stubs/env.sh"
fastcat_install
fastcat_start_servers || exit 1
fastcat_display
trap fastcat_stop EXIT
export FASTCAT_STANDIN_STATE="$FASTCAT_WORK/state"
export XDG_DATA_HOME="$FASTCAT_WORK/data"
rm -rf "$XDG_DATA_HOME" "$FASTCAT_WORK/results.xml"
dotnet build "$FASTCAT_ROOT/tests/FastCat.Tests" -nologo -v q || exit 1
out="$FASTCAT_ROOT/tests/FastCat.Tests/bin/Debug/net48"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd "$out"
timeout 1800 mono "$runner" FastCat.Tests.dll -parallel none -noshadow -noappdomain -xml "$FASTCAT_WORK/results.xml" "$@" 2>&1 | grep -v '^X11 Error\|^  Error: BadMatch\|^  Request: \|^  Resource ID\|^  Serial: \|^  Hwnd: \|^  Control: \|^$'
status=${PIPESTATUS[0]}
# The totals come from the results file: Mono can crash in a finalizer after the run has
# ended (a NotifyIcon's balloon window), which must not hide or fake the tests' outcome.
python3 - "$FASTCAT_WORK/results.xml" "$status" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
except (OSError, ET.ParseError):
    print("0 passed, 1 failed (no results; runner exit %s)" % sys.argv[2])
    sys.exit(1)
failed = int(a.get("failed")) + int(a.get("errors"))
print("%s passed, %d failed, %s skipped" % (a.get("passed"), failed, a.get("skipped")))
sys.exit(1 if failed or sys.argv[2] == "124" else 0)
PY
