#!/usr/bin/env bash
# Installs Debian's PostgreSQL when missing, starts it on loopback and makes sure the role and
# database of appsettings.json (cenc / cenc, database cenc) exist. Run as root.
set -euo pipefail
if ! command -v pg_lsclusters >/dev/null 2>&1 || [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq postgresql >/dev/null
fi
read -r ver cluster port status _ < <(pg_lsclusters -h | head -n 1)
if [ "$status" != "online" ]; then
  pg_ctlcluster "$ver" "$cluster" start -- -o "-c listen_addresses=127.0.0.1 -c port=5432"
fi
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
psql_admin() { su postgres -c "psql -p 5432 -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname='cenc'")" = 1 ] ||
  psql_admin "CREATE ROLE cenc LOGIN SUPERUSER PASSWORD 'cenc'"
[ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname='cenc'")" = 1 ] ||
  psql_admin "CREATE DATABASE cenc OWNER cenc"
