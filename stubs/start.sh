#!/usr/bin/env bash
# Builds the launcher, lays out the stand-in server's games, puts the built launcher where
# catalog.json's launcher url points, starts the stand-in server on 127.0.0.1:8080 (unless one
# already runs) and starts the launcher under Mono with stubs/ (explorer.exe) on PATH.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/src" -c Release -nologo -v quiet
[ -d "$root/stubs/server/games" ] || bash "$root/stubs/make-games.sh"
mkdir -p "$root/stubs/server/launcher"
cp "$root/src/bin/Release/net48/GameLauncher.exe" "$root/stubs/server/launcher/GameLauncher.exe"
if ! (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null; then
  python3 "$root/stubs/server.py" 8080 > /tmp/launcher-stand-in-server.log 2>&1 &
  sleep 1
fi
export MONO_IOMAP=all PATH="$root/stubs:$PATH"
exec mono "$root/src/bin/Release/net48/GameLauncher.exe" "$@"
