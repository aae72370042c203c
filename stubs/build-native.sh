#!/usr/bin/env bash
# Builds the native stand-ins under stubs/ into OUTDIR (the folder of FastCat.exe) on a
# machine that is not Windows, and maps gdi32.dll to the stand-in in FastCat.exe.config.
set -euo pipefail
out=${1:?usage: build-native.sh OUTDIR}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
cc=${CC:-gcc}
"$cc" -shared -fPIC -O2 -o "$out/libfastcat_core.so" "$here/fastcat_core/fastcat_core.c" -lpthread
"$cc" -shared -fPIC -O2 -o "$out/libsetupapi.so" "$here/winapi/setupapi.c"
"$cc" -shared -fPIC -O2 -o "$out/libgdi32.so" "$here/winapi/gdi32.c" -ldl
"$cc" -shared -fPIC -O2 -o "$out/libuser32.so" "$here/winapi/user32.c"
config="$out/FastCat.exe.config"
map='<dllmap dll="gdi32.dll" target="libgdi32.so" os="!windows" />'
if [ ! -f "$config" ]; then
  printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n' > "$config"
fi
if ! grep -q 'dll="gdi32.dll"' "$config"; then
  python3 - "$config" "$map" <<'PY'
import sys
path, line = sys.argv[1], sys.argv[2]
text = open(path, encoding="utf-8-sig").read()
i = text.rindex("</configuration>")
open(path, "w", encoding="utf-8").write(text[:i] + "  " + line + "\n" + text[i:])
PY
fi
