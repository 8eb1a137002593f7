#!/usr/bin/env bash
# Starts a private PostgreSQL cluster on a loopback port and loads the GalneZo schema.
#   scripts/postgres.sh start   -> initdb (first time), start, create database "galnezo" with the schema
#   scripts/postgres.sh stop
# Connection string: Host=127.0.0.1;Port=$PGPORT;Database=galnezo;Username=galnezo;Timezone=UTC
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
PGBIN=${PGBIN:-$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)}
PGDATA=${PGDATA:-/tmp/galnezo-pg}
PGPORT=${PGPORT:-55432}
SCHEMA="$here/006_GalneZoCommon/Sql/PostgreSQL.sql"
run() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
case "${1:-start}" in
  start)
    if [ ! -f "$PGDATA/PG_VERSION" ]; then
      mkdir -p "$PGDATA"; [ "$(id -u)" = 0 ] && chown postgres "$PGDATA"
      run "$PGBIN/initdb" -D "$PGDATA" -A trust -U postgres >/dev/null
    fi
    if ! run "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; then
      run "$PGBIN/pg_ctl" -D "$PGDATA" -l "$PGDATA/server.log" -w \
        -o "-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1" start >/dev/null
    fi
    if ! psql -h 127.0.0.1 -p "$PGPORT" -U postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname='galnezo'" | grep -q 1; then
      psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qc "CREATE ROLE galnezo LOGIN CREATEDB"
    fi
    if ! psql -h 127.0.0.1 -p "$PGPORT" -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname='galnezo'" | grep -q 1; then
      psql -h 127.0.0.1 -p "$PGPORT" -U postgres -qc "CREATE DATABASE galnezo OWNER galnezo"
      psql -h 127.0.0.1 -p "$PGPORT" -U galnezo -d galnezo -q -v ON_ERROR_STOP=1 -f "$SCHEMA" >/dev/null
    fi
    echo "PostgreSQL on 127.0.0.1:$PGPORT (database galnezo)";;
  stop) run "$PGBIN/pg_ctl" -D "$PGDATA" -m fast stop;;
esac
