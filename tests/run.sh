#!/usr/bin/env bash
# Builds the solution and runs every test project inside a private D-Bus session with an
# unlocked gnome-keyring (the Linux credential vault uses secret-tool) and an Xvfb display
# (the Linux terminal capture). Usage: bash tests/run.sh [extra dotnet test arguments]
set -euo pipefail
cd "$(dirname "$0")/.."
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-$(mktemp -d)}"
chmod 700 "$XDG_RUNTIME_DIR"
# A private keyring folder, so a keyring left with another password cannot stay locked.
export XDG_DATA_HOME="$(mktemp -d)"
exec dbus-run-session -- bash -c '
  set -euo pipefail
  eval "$(printf ralvefen | gnome-keyring-daemon --unlock --components=secrets)"
  export GNOME_KEYRING_CONTROL
  Xvfb :77 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  trap "kill $xvfb 2>/dev/null || true" EXIT
  export DISPLAY=:77
  # The whole solution (the Windows app and the example included), then the tests one project
  # at a time: the telemetry stand-in binds the fixed port 2942.
  dotnet build RalveFen.DziennikPokladowy.sln
  dotnet test RalveFen.DziennikPokladowy.sln --no-build -m:1 "$@"
' bash "$@"
