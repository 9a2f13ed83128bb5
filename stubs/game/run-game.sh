#!/usr/bin/env bash
# Stands in for the game client on Linux. It lays out an install folder the way the recorder's
# LinuxGameProcess and LinuxGameLogDiscovery look for one: <root>/<channel>/Bin64/StarCitizen.exe
# (here a copy of the system's sleep binary) running with <root>/<channel> as its working
# directory, so /proc shows its owner, start time, working folder and mapped executable. It then
# writes <root>/<channel>/Game.log, starting with the "<timestamp> Changelist: <build>" header
# line (stamped after the process started), appends the lines of LINES-FILE if given and then
# every line read from stdin. When stdin ends (or the script is stopped) the game process exits.
#
# Usage: run-game.sh ROOT [CHANNEL [LINES-FILE]]    CHANNEL defaults to LIVE.
# Prints "pid <game pid>" and "log <Game.log path>" once the game is running.
set -euo pipefail

root=${1:?usage: run-game.sh ROOT [CHANNEL [LINES-FILE]]}
channel=${2:-LIVE}
lines=${3:-}
build=13220821

mkdir -p "$root/$channel/Bin64"
install=$(cd -P "$root/$channel" && pwd)
cp "$(command -v sleep)" "$install/Bin64/StarCitizen.exe"
chmod 755 "$install/Bin64/StarCitizen.exe"
# The game starts a new Game.log on every run.
rm -f "$install/Game.log"

(cd "$install" && exec ./Bin64/StarCitizen.exe infinity) &
game=$!
trap 'kill "$game" 2>/dev/null || true; wait "$game" 2>/dev/null || true' EXIT
# The header's time must not precede the process start the recorder reads from /proc.
sleep 0.1
printf '<%s> Changelist: %s\n' "$(date -u +%Y-%m-%dT%H:%M:%S.%3NZ)" "$build" > "$install/Game.log"
if [ -n "$lines" ]; then cat "$lines" >> "$install/Game.log"; fi
echo "pid $game"
echo "log $install/Game.log"
while IFS= read -r line; do
  printf '%s\n' "$line" >> "$install/Game.log"
done
