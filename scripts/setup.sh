#!/usr/bin/env bash
# Installs what the build and the run need (Debian packages, MeshCentral from npm), builds the
# stand-ins of stubs/, starts the local MeshCentral and builds the solution. Run by test.sh and
# start.sh.
set -euo pipefail
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
need=()
for p in mono-devel mono-complete ca-certificates-mono xvfb x11-utils trayer libgdiplus gcc; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi
bash "$top/stubs/win32/build.sh"
bash "$top/scripts/meshcentral.sh"
dotnet build "$top/ValneRix.slnx" -nologo -v q
