#!/usr/bin/env bash
# Builds the launcher and the stand-ins in stubs/, serves a stand-in release on 127.0.0.1 and
# starts the launcher under Mono on the current DISPLAY, passing on its arguments:
#   ./start.sh [/dir PATH] [/auto] [/nogame] [/uninstall]
# The launcher runs in a new empty folder, or in LAUNCHER_DIR when that is set.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/src" -nologo -v q
dotnet build "$root/stubs/game" -nologo -v q
mkdir -p "$root/stubs/bin"
gcc -shared -fPIC -o "$root/stubs/bin/libuser32.so" "$root/stubs/user32.c"
launcher="$root/src/bin/Debug/net48/ObvoDex Remastered.exe"
release=$(mktemp -d)
mkdir -p "$release/game/Config"
cp "$root/stubs/game/bin/Debug/net48/ObvoDex.exe" "$launcher" "$release/game/"
echo '{ "host_ip": "0.0.0.0" }' > "$release/game/Config/Config.json"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$root/stubs/update-server.py" "$release/game" "$release/www" "$port" --keep Config/Config.json --host-ip 127.0.0.1 &
server=$!
trap 'kill $server' EXIT
until python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/manifest.txt')" 2>/dev/null; do kill -0 $server; sleep 0.2; done
dir=${LAUNCHER_DIR:-$(mktemp -d)}
mkdir -p "$dir"
cp "$launcher" "$dir/"
echo "http://127.0.0.1:$port/" > "$dir/update-url.txt"
echo "Launcher folder: $dir"
cd "$dir"
MONO_IOMAP=all PATH="$root/stubs:$PATH" LD_LIBRARY_PATH="$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    mono "$dir/ObvoDex Remastered.exe" "$@"
