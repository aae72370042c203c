# Shared steps of test.sh and run.sh: what a new machine lacks, the stand-in servers, a display.
# Sourced, not run.
FASTCAT_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
FASTCAT_WORK=${FASTCAT_WORK:-/tmp/fastcat-standin}

fastcat_install() {
  local need=()
  command -v mono >/dev/null || need+=(mono-complete)
  [ -e /usr/lib/libgdiplus.so.0 ] || need+=(libgdiplus)
  command -v Xvfb >/dev/null || need+=(xvfb)
  command -v trayer >/dev/null || need+=(trayer)
  command -v openssl >/dev/null || need+=(openssl)
  command -v cert-sync >/dev/null || need+=(ca-certificates-mono)
  fc-list 2>/dev/null | grep -qi 'cjk\|wqy' || need+=(fonts-wqy-microhei)
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
  fi
}

# Starts stubs/servers.py with its state folder at $FASTCAT_WORK/state, after hosts.sh.
fastcat_start_servers() {
  mkdir -p "$FASTCAT_WORK/state"
  bash "$FASTCAT_ROOT/stubs/hosts.sh" "$FASTCAT_WORK/certs"
  python3 "$FASTCAT_ROOT/stubs/servers.py" "$FASTCAT_WORK/state" \
    --cert "$FASTCAT_WORK/certs/server.crt" --key "$FASTCAT_WORK/certs/server.key" > "$FASTCAT_WORK/servers.log" 2>&1 &
  FASTCAT_SERVERS_PID=$!
  for _ in $(seq 50); do grep -q "servers ready" "$FASTCAT_WORK/servers.log" 2>/dev/null && return 0; sleep 0.1; done
  cat "$FASTCAT_WORK/servers.log"; return 1
}

# Starts Xvfb when there is no DISPLAY.
fastcat_display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:87
    Xvfb "$DISPLAY" -screen 0 1280x900x24 >/dev/null 2>&1 &
    FASTCAT_XVFB_PID=$!
    sleep 1
  fi
}

fastcat_stop() {
  [ -n "${FASTCAT_SERVERS_PID:-}" ] && kill "$FASTCAT_SERVERS_PID" 2>/dev/null
  [ -n "${FASTCAT_TRAY_PID:-}" ] && kill "$FASTCAT_TRAY_PID" 2>/dev/null
  [ -n "${FASTCAT_XVFB_PID:-}" ] && kill "$FASTCAT_XVFB_PID" 2>/dev/null
  return 0
}
