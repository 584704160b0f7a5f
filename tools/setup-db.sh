#!/usr/bin/env bash
# Starts the machine's PostgreSQL if it is down and loads the sample database (config/sample-db.sql)
# as database quanevo, user quanevo, password quanevo, on 127.0.0.1:5432.
set -euo pipefail
cd "$(dirname "$0")/.."
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$ver" main status >/dev/null 2>&1 || pg_ctlcluster "$ver" main start
psql_pg() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; }
[ "$(psql_pg "-c \"SELECT 1 FROM pg_roles WHERE rolname='quanevo'\"")" = 1 ] ||
  psql_pg "-c \"CREATE ROLE quanevo LOGIN PASSWORD 'quanevo'\""
[ "$(psql_pg "-c \"SELECT 1 FROM pg_database WHERE datname='quanevo'\"")" = 1 ] ||
  psql_pg "-c \"CREATE DATABASE quanevo OWNER quanevo\""
PGPASSWORD=quanevo psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U quanevo -d quanevo -f config/sample-db.sql
