#!/usr/bin/env bash
# Starts the machine's MariaDB if it is down and loads config/sample-mariadb.sql as database quanevo,
# user quanevo, password quanevo, on 127.0.0.1:3306.
set -euo pipefail
cd "$(dirname "$0")/.."
mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE DATABASE IF NOT EXISTS quanevo;
  CREATE USER IF NOT EXISTS 'quanevo'@'127.0.0.1' IDENTIFIED BY 'quanevo';
  GRANT ALL ON quanevo.* TO 'quanevo'@'127.0.0.1';"
mariadb -h 127.0.0.1 -u quanevo -pquanevo quanevo < config/sample-mariadb.sql
