#!/usr/bin/env bash
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi
pg_ctlcluster 15 main start >/dev/null 2>&1 || true
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "dropdb --if-exists utilitario && createdb utilitario"
su postgres -c "psql -q -v ON_ERROR_STOP=1 -d utilitario -c 'ALTER DATABASE utilitario SET search_path = dbo, public' -f -" < db/schema.sql
