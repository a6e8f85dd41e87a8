#!/usr/bin/env bash
# Startet den Launcher gegen die Platzhalter in stubs/: baut Launcher, Patch-Server und Spiel, legt das
# Spiel in die Beispieldaten, startet den Patch-Server auf 127.0.0.1:8090 über stubs/daten (mit dem
# gebauten Launcher.exe als ausgelieferter Launcher-Fassung) und dann den Launcher mit den übergebenen
# Argumenten (etwa /auto /nostart). Endet der Launcher, wird der Patch-Server beendet.
set -e
cd "$(dirname "$0")/.."
for p in src stubs/Patchserver stubs/Spiel; do dotnet build "$p" -nologo -v q; done
bin="$PWD/src/bin/Debug/net48"
cp stubs/Spiel/bin/Debug/net48/Dragonica_Internal.exe stubs/daten/Client/Release/
[ -f "$bin/launcher.ini" ] || printf 'Server=127.0.0.1\nPatchPort=8090\n' > "$bin/launcher.ini"
mono stubs/Patchserver/bin/Debug/net48/Patchserver.exe 8090 stubs/daten "$bin/Launcher.exe" &
server=$!
trap 'kill $server' EXIT
cd "$bin"
MONO_IOMAP=all mono Launcher.exe "$@"
