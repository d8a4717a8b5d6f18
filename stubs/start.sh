#!/usr/bin/env bash
# Starts the patcher as a player does, against the stand-ins: builds it, copies it into a fresh
# copy of the stand-in game (out/game, never stubs/game itself), points its settings at
# stubs/docs and runs it there with Mono. The patched files are then in out/game.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/Unity4Decoder" -o "$root/out/bin" >/dev/null
rm -rf "$root/out/game"
cp -r "$root/stubs/game" "$root/out/game"
cp "$root/out/bin/Unity4Decoder.exe" "$root/out/bin/Unity4Decoder.exe.config" "$root/out/bin/LumenWorks.Framework.IO.dll" "$root/out/game"
sed -i -e "s|\"VersionUrl\" value=\"[^\"]*\"|\"VersionUrl\" value=\"file://$root/stubs/docs/version.txt\"|" \
    -e "s|\"TranslationUrl\" value=\"[^\"]*\"|\"TranslationUrl\" value=\"file://$root/stubs/docs/translation.csv\"|" \
    "$root/out/game/Unity4Decoder.exe.config"
cd "$root/out/game"
mono Unity4Decoder.exe
