#!/usr/bin/env bash
# Readies the local MariaDB for LanbeBex on a clean machine (as root); safe to run again.
# Installs and starts MariaDB, creates the app user, the auth database BBT and the local tenant
# database lanbebex_local with the tenant schema.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS BBT;
CREATE DATABASE IF NOT EXISTS lanbebex_local;
CREATE USER IF NOT EXISTS 'lanbebex'@'localhost' IDENTIFIED BY 'lanbebex';
GRANT ALL PRIVILEGES ON BBT.* TO 'lanbebex'@'localhost';
GRANT ALL PRIVILEGES ON lanbebex_local.* TO 'lanbebex'@'localhost';
SQL
mariadb lanbebex_local < src/tenant_schema.sql
