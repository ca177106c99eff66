#!/usr/bin/env bash
# Builds everything and runs all tests. Installs MariaDB when missing and starts it on 127.0.0.1:3307
# with lower_case_table_names=1, with the user and schema of the license library's shipped settings.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:/usr/sbin"
DATA=/tmp/mirezo-mariadb
SOCK=$DATA/mysqld.sock
if ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1; then
    if [ ! -d "$DATA/mysql" ]; then
        mkdir -p "$DATA" && chown mysql:mysql "$DATA"
        mariadb-install-db --user=mysql --datadir="$DATA" --lower-case-table-names=1 >/dev/null
    fi
    mariadbd --user=mysql --datadir="$DATA" --socket="$SOCK" --pid-file="$DATA/mysqld.pid" \
        --bind-address=127.0.0.1 --port=3307 --lower-case-table-names=1 >"$DATA.log" 2>&1 &
    for i in $(seq 60); do
        mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb --socket="$SOCK" -uroot < MireZoLicenseLib/sql/control.sql
mariadb --socket="$SOCK" -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'mirezo'@'localhost' IDENTIFIED BY 'mirezo';
CREATE USER IF NOT EXISTS 'mirezo'@'127.0.0.1' IDENTIFIED BY 'mirezo';
GRANT ALL ON control.* TO 'mirezo'@'localhost';
GRANT ALL ON control.* TO 'mirezo'@'127.0.0.1';
SQL
dotnet test Security.slnx
