#!/usr/bin/env bash
# Starts, as root, what stands in here for the shop's SQL Server: PostgreSQL with the SPDV schema
# (SqlServer/schema.sql) and the SQL Server stand-in on 127.0.0.1:1433, logging to run/sqlserver.log.
# Whatever is already running is left as it is.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p ../run
pg_ctlcluster 15 main start >/dev/null 2>&1 || pg_ctlcluster 15 main status >/dev/null
su postgres -c "psql -q" <<'SQL'
SELECT 'CREATE ROLE spdv LOGIN PASSWORD ''spdv''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'spdv')\gexec
SELECT 'CREATE DATABASE spdv OWNER spdv' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'spdv')\gexec
SQL
PGPASSWORD=spdv PGOPTIONS="-c client_min_messages=warning" psql -h localhost -U spdv -d spdv -q -f SqlServer/schema.sql
if ! (: </dev/tcp/127.0.0.1/1433) 2>/dev/null; then
  dotnet build SqlServer -v q -nologo >/dev/null
  nohup dotnet SqlServer/bin/Debug/net10.0/SqlServer.dll </dev/null >../run/sqlserver.log 2>&1 &
  for _ in $(seq 50); do (: </dev/tcp/127.0.0.1/1433) 2>/dev/null && exit 0; sleep 0.2; done
  echo "The SQL Server stand-in did not start: see run/sqlserver.log" >&2
  exit 1
fi
