#!/usr/bin/env bash
# Installs PostgreSQL (Debian's package) when missing, starts its cluster, and creates the role,
# the database and the tables of src/Schema.sql and stubs/Schema.sql. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    apt-get install -y -qq postgresql >/dev/null
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
if ! pg_lsclusters -h | grep -q "^$version main .* online"; then
    # A server killed before it could clean up leaves its socket lock behind, and while its owner
    # is gone or not yet reaped the new server refuses to start.
    for lock in /var/run/postgresql/.s.PGSQL.*.lock; do
        [ -f "$lock" ] || continue
        state=$(ps -o stat= -p "$(head -n 1 "$lock")" || true)
        if [ -z "$state" ] || [[ $state == Z* ]]; then rm -f "$lock"; fi
    done
    pg_ctlcluster "$version" main start
fi

as_postgres() { su postgres -c "$1"; }
as_postgres "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'draberex'\"" | grep -q 1 ||
    as_postgres "psql -qc \"CREATE ROLE draberex LOGIN PASSWORD 'draberex'\""
as_postgres "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'draberex'\"" | grep -q 1 ||
    as_postgres "createdb -O draberex draberex"

PGPASSWORD=draberex PGOPTIONS="--client-min-messages=warning" psql -q -v ON_ERROR_STOP=1 -h localhost -U draberex -d draberex -f src/Schema.sql -f stubs/Schema.sql
