#!/usr/bin/env bash
# Installs, builds and runs every test: bash scripts/test.sh
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
bash "$top/scripts/setup.sh"
cd "$top"
dotnet build ValneRix.slnx -nologo -v q
. "$top/scripts/env.sh"
dotnet test tests/ValneRix.Agent.Tests --no-build -nologo
dotnet test tests/ValneRixTray.Tests --no-build -nologo
