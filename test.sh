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
rm -rf "$XDG_DATA_HOME"
dotnet build "$FASTCAT_ROOT/tests/FastCat.Tests" -nologo -v q || exit 1
out="$FASTCAT_ROOT/tests/FastCat.Tests/bin/Debug/net48"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd "$out"
timeout 1800 mono "$runner" FastCat.Tests.dll -parallel none -noshadow -noappdomain -xml "$FASTCAT_WORK/results.xml" "$@" 2>&1 | grep -v '^X11 Error\|^  Error: BadMatch\|^  Request: \|^  Resource ID\|^  Serial: \|^  Hwnd: \|^  Control: \|^$'
status=${PIPESTATUS[0]}
python3 - "$FASTCAT_WORK/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors")), a.get("skipped")))
PY
exit $status
