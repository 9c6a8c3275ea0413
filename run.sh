#!/bin/sh
# Builds the launcher and the stand-in game, lays out a client folder under ./run/client and starts
# the launcher from it under Mono (under xvfb-run when there is no display).
# Usage: ./run.sh [port]   (or PORT=<port> ./run.sh); the patch server is http://127.0.0.1:<port>/,
# default 8765, e.g. a folder served with: python3 -m http.server 8765 --bind 127.0.0.1
set -e
cd "$(dirname "$0")"
port="${1:-${PORT:-8765}}"
client="$PWD/run/client"

dotnet build src/MuBeyondLauncher.csproj -c Release -o run/build
mkdir -p "$client/Launcher" "$client/Data/Custom/SettingsV2"
gcc -O2 -o "$client/main.exe" stubs/main.c
[ -e "$client/1 - Start Game.exe" ] || : > "$client/1 - Start Game.exe"
cp -r --remove-destination run/build/. "$client/Launcher/"
gcc -shared -fPIC -o "$client/Launcher/libuser32.dll.so" stubs/user32.c
sed -e "s|key=\"PatchOrigin\" value=\"[^\"]*\"|key=\"PatchOrigin\" value=\"http://127.0.0.1:$port/\"|" \
    -e "s|key=\"WebOrigin\" value=\"[^\"]*\"|key=\"WebOrigin\" value=\"http://127.0.0.1:$port/web/\"|" \
    run/build/MuBeyondLauncher.exe.config > "$client/Launcher/MuBeyondLauncher.exe.config"

cd "$client/Launcher"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then exec mono MuBeyondLauncher.exe
else exec xvfb-run -a -s "-screen 0 1400x900x24" mono MuBeyondLauncher.exe; fi
