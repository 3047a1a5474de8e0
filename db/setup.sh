#!/usr/bin/env bash
# Installs MariaDB when it is missing, starts it, and creates the database and user that the
# example and the tests connect with (ALVOVIA_DB, default below).
set -euo pipefail
if ! command -v mariadbd >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
service mariadb start
mariadb -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS alvovia;
CREATE USER IF NOT EXISTS 'alvovia'@'localhost' IDENTIFIED BY 'alvovia';
GRANT ALL ON alvovia.* TO 'alvovia'@'localhost';
SQL
