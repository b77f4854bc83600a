#!/usr/bin/env bash
# Installs the real MeshCentral (npm, 1.1.55) under .run/ (ignored by git), configures it on
# localhost:4430, creates an account and two device groups, starts it and writes the agent
# settings (ValneRix.Agent/meshagent.msh) and .run/mesh.env for the tests and the start command.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run="$top/.run"; mc="$run/meshcentral"; mkdir -p "$mc"
MC_USER=admin MC_PASS='Valnerix-Test-1'
if [ ! -f "$mc/node_modules/meshcentral/meshcentral.js" ]; then
  (cd "$mc" && npm install --no-audit --no-fund meshcentral@1.1.55 >/dev/null)
fi
mkdir -p "$mc/meshcentral-data"
cat > "$mc/meshcentral-data/config.json" <<JSON
{ "settings": { "cert": "localhost", "port": 4430, "redirPort": 0, "aliasPort": 4430,
    "selfUpdate": false, "agentPong": 60, "autoBackup": false },
  "domains": { "": { "title": "ValneRix", "newAccounts": false } } }
JSON
node_mc() { (cd "$mc" && node node_modules/meshcentral/meshcentral.js "$@"); }
ctl() { (cd "$mc" && node node_modules/meshcentral/meshctrl.js --url wss://localhost:4430 \
  --loginuser "$MC_USER" --loginpass "$MC_PASS" "$@"); }
up() { curl -ks -o /dev/null https://localhost:4430/ ; }
# A MeshCentral of another checkout on the port is stopped: the settings come from this one's data.
if up && ! { pgrep -f " $mc/node_modules/meshcentral/meshcentral.js" >/dev/null \
             && [ -f "$mc/meshcentral-data/root-cert-public.crt" ]; }; then
  pkill -f node_modules/meshcentral/meshcentral.js || true
  for _ in $(seq 1 30); do up || break; sleep 1; done
fi
if ! up; then
  if [ ! -f "$mc/meshcentral-data/meshcentral.db" ] || [ ! -f "$run/account.done" ]; then
    node_mc --createaccount "$MC_USER" --pass "$MC_PASS" --email admin@localhost >/dev/null 2>&1 || true
    node_mc --adminaccount "$MC_USER" >/dev/null 2>&1 || true
    touch "$run/account.done"
  fi
  (cd "$mc" && setsid nohup node node_modules/meshcentral/meshcentral.js &) > "$run/meshcentral.log" 2>&1
  for _ in $(seq 1 120); do up && break; sleep 1; done
  up || { echo "MeshCentral did not start"; tail -20 "$run/meshcentral.log"; exit 1; }
fi
# The server's own root certificate is trusted on this machine (and by Mono, through cert-sync),
# so the tray's stream reaches the relay over a verified TLS connection.
root_crt="$mc/meshcentral-data/root-cert-public.crt"
if ! cmp -s "$root_crt" /usr/local/share/ca-certificates/valnerix-meshcentral.crt; then
  cp "$root_crt" /usr/local/share/ca-certificates/valnerix-meshcentral.crt
  update-ca-certificates >/dev/null 2>&1
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true; fi
fi
# Two device groups (features 2: the server keeps the device name in step with the agent's).
for g in ValneRix ValneRix-2; do
  ctl listdevicegroups --json | grep -q "\"name\": *\"$g\"" || ctl adddevicegroup --name "$g" --features 2 >/dev/null
done
groups=$(ctl listdevicegroups --json)
node - "$mc/meshcentral-data/agentserver-cert-public.crt" "$groups" > "$run/mesh.env" <<'JS'
const crypto = require('crypto'), fs = require('fs');
const key = crypto.createPublicKey(fs.readFileSync(process.argv[2]));
const serverId = crypto.createHash('sha384').update(key.export({ type: 'pkcs1', format: 'der' })).digest('hex').toUpperCase();
const hex = (id) => Buffer.from(id.split('/')[2].replace(/@/g, '+').replace(/\$/g, '/'), 'base64').toString('hex').toUpperCase();
const groups = JSON.parse(process.argv[3]);
const g1 = groups.find(g => g.name === 'ValneRix'), g2 = groups.find(g => g.name === 'ValneRix-2');
console.log(`MESH_SERVER=wss://localhost:4430/agent.ashx\nMESH_ID=0x${hex(g1._id)}\nMESH_ID2=0x${hex(g2._id)}\nSERVER_ID=${serverId}`);
console.log(`MESH_GROUP=${g1._id}\nMESH_GROUP2=${g2._id}\nMC_USER=${'admin'}\nMC_PASS=Valnerix-Test-1\nMC_DIR=${process.argv[2].replace(/\/meshcentral-data\/.*/, '')}`);
JS
val() { grep "^$1=" "$run/mesh.env" | cut -d= -f2-; }   # group ids hold '$': not sourced
printf 'MeshName=ValneRix\r\nMeshType=2\r\nMeshID=%s\r\nServerID=%s\r\nMeshServer=%s\r\n' \
  "$(val MESH_ID)" "$(val SERVER_ID)" "$(val MESH_SERVER)" > "$top/ValneRix.Agent/meshagent.msh"
echo "MeshCentral running on https://localhost:4430 (settings in .run/mesh.env)"
