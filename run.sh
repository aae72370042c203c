#!/usr/bin/env bash
# Starts the program as a user would: builds it and its stand-ins, brings up the stand-in
# servers, starts Xvfb when there is no DISPLAY, then runs FastCat.exe with Mono.
# Extra arguments are ignored; set FASTCAT_CORE_SCRIPT / FASTCAT_USB_SYSFS to play phones.
set -uo pipefail
. "$(dirname "$0")/stubs/env.sh"
fastcat_install
dotnet build "$FASTCAT_ROOT/src" -nologo -v q || exit 1
fastcat_start_servers || exit 1
fastcat_display
# On its own Xvfb, a system tray for the tray icon (close hides the window there).
if [ -n "${FASTCAT_XVFB_PID:-}" ]; then trayer --edge bottom --align right >/dev/null 2>&1 & FASTCAT_TRAY_PID=$!; fi
trap fastcat_stop EXIT
echo "stand-in servers' state folder: $FASTCAT_WORK/state (write 'update' or 'loc' there); display $DISPLAY"
mono "$FASTCAT_ROOT/src/bin/Debug/net48/FastCat.exe"
