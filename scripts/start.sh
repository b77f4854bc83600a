#!/usr/bin/env bash
# Starts the product here: MeshCentral, Xvfb with trayer, then the agent, which starts the tray.
# The agent runs in the foreground (Ctrl+C stops it); its log: /usr/share/Suport Remot Contoso/agent-worker.log
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
bash "$top/scripts/setup.sh"
. "$top/scripts/env.sh"
exec "$top/ValneRix.Agent/bin/Debug/net10.0/ValneRix"
