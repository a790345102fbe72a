#!/usr/bin/env bash
# Installs (when missing) and starts MariaDB and PostgreSQL from Debian's packages on loopback,
# with the login oidc/oidc (allowed to create databases) and the database oidc of the example host.
set -euo pipefail

missing=()
command -v mariadbd >/dev/null 2>&1 || [ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1 || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

mysqladmin ping --silent >/dev/null 2>&1 || service mariadb start >/dev/null
pg_lsclusters -h | grep -q online || service postgresql start >/dev/null
for _ in $(seq 30); do
  mysqladmin ping --silent >/dev/null 2>&1 && pg_isready -q -h 127.0.0.1 && break
  sleep 1
done

mysql -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'oidc'@'localhost' IDENTIFIED BY 'oidc';
CREATE USER IF NOT EXISTS 'oidc'@'127.0.0.1' IDENTIFIED BY 'oidc';
GRANT ALL PRIVILEGES ON *.* TO 'oidc'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'oidc'@'127.0.0.1';
CREATE DATABASE IF NOT EXISTS oidc;
SQL

cd /tmp
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE oidc LOGIN CREATEDB PASSWORD ''oidc''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'oidc')\gexec
SELECT 'CREATE DATABASE oidc OWNER oidc' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'oidc')\gexec
SQL
