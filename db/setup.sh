#!/usr/bin/env bash
# Starts the local MariaDB when it isn't running, then creates the databases quasatix and
# quasatix_test, the user quasatix with rights on both, and the schema in both. Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if ! mysqladmin ping --silent 2>/dev/null; then
  service mariadb start
fi

mysql <<SQL
CREATE DATABASE IF NOT EXISTS quasatix;
CREATE DATABASE IF NOT EXISTS quasatix_test;
CREATE USER IF NOT EXISTS 'quasatix'@'localhost' IDENTIFIED BY 'quasatix-local';
CREATE USER IF NOT EXISTS 'quasatix'@'127.0.0.1' IDENTIFIED BY 'quasatix-local';
GRANT ALL PRIVILEGES ON quasatix.* TO 'quasatix'@'localhost', 'quasatix'@'127.0.0.1';
GRANT ALL PRIVILEGES ON quasatix_test.* TO 'quasatix'@'localhost', 'quasatix'@'127.0.0.1';
SQL

for db in quasatix quasatix_test; do
  mysql "$db" < "$here/schema.sql"
done
