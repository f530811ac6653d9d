#!/usr/bin/env bash
# Makes MariaDB ready for the library (installs and starts it where needed, creates the database,
# its user and the schema), then runs the given command with ORM_CONNECTION set.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ ! -x /etc/init.d/mariadb ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS quarano;
CREATE USER IF NOT EXISTS 'quarano'@'localhost' IDENTIFIED BY 'quarano';
GRANT ALL ON quarano.* TO 'quarano'@'localhost';
SQL
mariadb quarano < src/cms_push_device.sql
export ORM_CONNECTION='Server=localhost;Database=quarano;User ID=quarano;Password=quarano'
exec "$@"
