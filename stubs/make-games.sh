#!/usr/bin/env bash
# Stand-in content for the game distribution server: lays out, under stubs/server/games, each
# demo game version as the launcher expects it (games/<id>/<version>/manifest.json and the files
# under games/<id>/<version>/files/), with manifests computed from the files (sizes, SHA-256).
# The game exe is DemoGame.cs compiled with Mono's mcs.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
games="$here/server/games"
rm -rf "$games" "$here/build"
mkdir -p "$here/build"
mcs -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing -out:"$here/build/DemoGame.exe" "$here/DemoGame.cs"

# layout ID VERSION: copies the exe, writes version.txt, then the caller adds data files.
layout() {
  files="$games/$1/$2/files"
  mkdir -p "$files/data"
  cp "$here/build/DemoGame.exe" "$files/DemoGame.exe"
  echo "$2" > "$files/data/version.txt"
}

manifest() {
  local dir="$games/$1/$2" first=1
  {
    printf '{"version": "%s", "exe": "DemoGame.exe", "files": [' "$2"
    (cd "$dir/files" && find . -type f | sed 's|^\./||' | sort) | while read -r path; do
      [ $first = 1 ] || printf ','
      first=0
      printf '\n  {"path": "%s", "size": %s, "sha256": "%s"}' "$path" \
        "$(stat -c %s "$dir/files/$path")" "$(sha256sum "$dir/files/$path" | cut -d' ' -f1)"
    done
    printf '\n]}\n'
  } > "$dir/manifest.json"
}

# A large data file, the same in every version, so a download lasts long enough to watch and cancel.
head -c 24000000 /dev/zero | tr '\0' 'x' > "$here/build/textures.pak"

# demo 1.0 and 1.1: levels.txt changes, old-intro.txt is dropped, music.txt is added.
layout demo 1.0
cp "$here/build/textures.pak" "$games/demo/1.0/files/data/"
printf 'level 1\nlevel 2\n' > "$games/demo/1.0/files/data/levels.txt"
echo "intro of 1.0" > "$games/demo/1.0/files/data/old-intro.txt"
manifest demo 1.0

layout demo 1.1
cp "$here/build/textures.pak" "$games/demo/1.1/files/data/"
printf 'level 1\nlevel 2\nlevel 3\n' > "$games/demo/1.1/files/data/levels.txt"
echo "music of 1.1" > "$games/demo/1.1/files/data/music.txt"
manifest demo 1.1

layout puzzle 1.0
printf 'puzzle 1\n' > "$games/puzzle/1.0/files/data/levels.txt"
manifest puzzle 1.0
echo "games laid out in $games"
