#!/usr/bin/env bash
# Prepares MariaDB, the database that the SQL Server stand-in (stubs/SqlServerStandIn) hands its
# work to: installs it from Debian's packages where missing, starts it, and creates the database
# and the user that the stand-in's default MARIADB_CONNECTION names. Run as root.
set -euo pipefail
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for _ in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS dbhelper;
CREATE USER IF NOT EXISTS 'dbhelper'@'127.0.0.1' IDENTIFIED BY 'dbhelper';
GRANT ALL ON dbhelper.* TO 'dbhelper'@'127.0.0.1';
SQL
