#!/usr/bin/env bash
# Installs what is missing (Mono, PostgreSQL), starts PostgreSQL, recreates the ICSDB
# database from src/ICSDB.sql and starts the stand-ins in the background: SQL Server's
# on 127.0.0.1:1433, the central web API's on http://127.0.0.1:5080/api/DCS/.
# The ids of the stand-ins it starts go to stubs/pids; a later run stops those first.
set -e
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
missing=
command -v mono >/dev/null || missing="$missing mono-complete"
command -v pg_ctlcluster >/dev/null || missing="$missing postgresql"
if [ -n "$missing" ]; then
  apt-get update
  apt-get install -y $missing
fi

pg_lsclusters -h | while read -r version cluster port status rest; do
  [ "$status" = online ] && continue
  # A socket lock that a server no longer answers on, left in a machine's image, stops the start.
  pg_isready -q -p "$port" || rm -f "/var/run/postgresql/.s.PGSQL.$port.lock"
  pg_ctlcluster "$version" "$cluster" start
done
for i in $(seq 60); do pg_isready -q -h 127.0.0.1 && break; sleep 0.5; done

[ -f stubs/pids ] && kill $(cat stubs/pids) 2>/dev/null || true
rm -f stubs/pids

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS "ICSDB" WITH (FORCE);
DROP ROLE IF EXISTS dcs;
CREATE ROLE dcs LOGIN PASSWORD 'dcs';
CREATE DATABASE "ICSDB" OWNER dcs;
SQL
PGPASSWORD=dcs psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U dcs -d ICSDB -f src/ICSDB.sql

dotnet build -v q -nologo stubs/SqlServer
dotnet build -v q -nologo stubs/CenterWebApi
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll \
  "Host=127.0.0.1;Username=dcs;Password=dcs;Database=ICSDB" > stubs/SqlServer.log 2>&1 &
echo $! >> stubs/pids
nohup dotnet stubs/CenterWebApi/bin/Debug/net10.0/CenterWebApi.dll \
  http://127.0.0.1:5080/api/DCS/ stubs/CenterWebApi/data > stubs/CenterWebApi.log 2>&1 &
echo $! >> stubs/pids
wait_for() {
  for i in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.2; done
  echo "nothing listens on port $1" >&2; exit 1
}
wait_for 1433
wait_for 5080
echo "stand-ins started:" $(cat stubs/pids)
