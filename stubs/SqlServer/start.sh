#!/bin/bash
# Starts the SQL Server stand-in (not the real product): PostgreSQL as the postgres user on a
# loopback port with its data in a temporary folder, the databases master (with sysdatabases) and
# each named database from schema.sql, then the TDS listener on 127.0.0.1.
# Usage: bash stubs/SqlServer/start.sh [tds-port] [database ...]   (defaults: 14330 Demo)
# Stop: bash stubs/SqlServer/start.sh stop
set -e
here="$(cd "$(dirname "$0")" && pwd)"
state=/tmp/sqlserver-standin
pgbin="$(ls -d /usr/lib/postgresql/*/bin | tail -1)"
if [ "$1" = stop ]; then
    [ -f $state/standin.pid ] && kill "$(cat $state/standin.pid)" 2>/dev/null || true
    if [ -f $state/pgdir ]; then
        su postgres -c "$pgbin/pg_ctl -D $(cat $state/pgdir) -m fast stop" >/dev/null || true
        rm -rf "$(cat $state/pgdir)"
    fi
    rm -rf $state
    exit 0
fi
port="${1:-14330}"; shift || true
dbs=("${@:-Demo}")
pgport="${PGPORT_STANDIN:-55432}"
bash "$0" stop
mkdir -p $state
data="$(mktemp -d /tmp/sqlserver-standin-pg.XXXXXX)"
chown postgres "$data"
echo "$data" > $state/pgdir
su postgres -c "$pgbin/initdb -D $data -A trust -U postgres -E UTF8 --no-locale" >/dev/null
su postgres -c "$pgbin/pg_ctl -D $data -l $data/log -w -o '-p $pgport -k $data -c listen_addresses=127.0.0.1' start" >/dev/null
psql="psql -h 127.0.0.1 -p $pgport -U postgres -q -v ON_ERROR_STOP=1"
$psql -d postgres -c "CREATE DATABASE master"
$psql -d master -c "CREATE VIEW sysdatabases AS SELECT datname AS name FROM pg_database WHERE NOT datistemplate AND datname <> 'postgres'"
for db in "${dbs[@]}"; do
    $psql -d postgres -c "CREATE DATABASE \"$db\""
    $psql -d "$db" -f "$here/schema.sql"
done
dotnet build "$here/SqlServerStandIn.csproj" -c Release -o $state/bin -v q -nologo >/dev/null
nohup dotnet $state/bin/SqlServerStandIn.dll "$port" "Host=127.0.0.1;Port=$pgport;Username=postgres" "$here/schema.sql" "$here/../../src/Velrenia.sql" > $state/standin.log 2>&1 &
echo $! > $state/standin.pid
for i in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && { echo "SQL Server stand-in on 127.0.0.1,$port (databases: ${dbs[*]}; log: $state/standin.log)"; exit 0; }
    sleep 0.2
done
echo "stand-in did not start; see $state/standin.log" >&2
exit 1
