#!/usr/bin/env bash
# Installs, builds and runs every test: bash scripts/test.sh
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
bash "$top/scripts/setup.sh"
cd "$top"
. "$top/scripts/env.sh"
pkill -f ValneRixTray.exe || true
dotnet test tests/ValneRix.Agent.Tests --no-build -nologo
# trays that an agent under test started are not the tray tests' own
pkill -f ValneRixTray.exe || true
dotnet test tests/ValneRixTray.Tests --no-build -nologo
