#!/usr/bin/env bash
# Starts the launcher on this machine with its stand-ins (see README): the pack server (Python's http.server
# on stubs/pack), the Minecraft stand-in (stubs/mcserver.py, the port named in stubs/pack/manifest.json) and
# the Modrinth App stand-in, installed where the real installer puts it. All listen on 127.0.0.1.
# Standard input goes to the launcher: type the page's messages as JSON lines, starting with {"type":"ready"}.
set -e
cd "$(dirname "$0")/.."
PACK_PORT=${PACK_PORT:-8765}
dotnet build src -c Release -v q -nologo
dotnet build stubs/ModrinthApp -c Release -v q -nologo
python3 -m http.server "$PACK_PORT" --bind 127.0.0.1 --directory stubs/pack >/dev/null 2>&1 & pack=$!
python3 stubs/mcserver.py 25599 20 Alex Steve >/dev/null 2>&1 & mc=$!
trap 'kill $pack $mc 2>/dev/null' EXIT
app="${XDG_DATA_HOME:-$HOME/.local/share}/Modrinth App"
mkdir -p "$app" && cp -r stubs/ModrinthApp/bin/Release/net48/. "$app/"
echo "{\"url\": \"http://127.0.0.1:$PACK_PORT/\"}" > src/bin/Release/net48/launcher.json
[ -n "$DISPLAY" ] || xvfb="xvfb-run -a"
$xvfb mono src/bin/Release/net48/SeldaNia.exe
