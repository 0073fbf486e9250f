#!/usr/bin/env bash
# Starts the program here with its stand-ins: the upload server from stubs/ on loopback (key from
# IPSNAP_KEY, default demo-nyckel), a settings file whose UploadUrl points at it (written when
# there is none), an X display (Xvfb :99 when DISPLAY is unset) and trayer for the tray.
set -e
cd "$(dirname "$0")/.."
port=${PORT:-5055}
dotnet build src/IPSnap.csproj -v q -nologo
dotnet build stubs/UploadServer -v q -nologo
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
  Xvfb :99 -screen 0 1280x800x24 & export DISPLAY=:99; sleep 1
fi
pgrep -x trayer >/dev/null || trayer --edge bottom --align right --widthtype request --height 24 --SetDockType true &
dotnet stubs/UploadServer/bin/Debug/net10.0/UploadServer.dll "$port" "${IPSNAP_KEY-demo-nyckel}" &
settings="${XDG_CONFIG_HOME:-$HOME/.config}/IPSnap/settings.json"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  echo "{ \"UploadUrl\": \"http://127.0.0.1:$port/upload\" }" > "$settings"
fi
mono src/bin/Debug/net48/IPSnap.exe
