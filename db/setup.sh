#!/usr/bin/env bash
# Starts a local MariaDB (installing Debian's mariadb-server if missing), creates the user the
# server and the tests connect with, and loads the three schemas:
#   bbt_user   the user schema (strategies, runs, portfolios)
#   BBT        the run queue
#   bbt_market the market data the DSL engine reads
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
DB_USER=${BBT_DB_USER:-bbt}
DB_PASSWORD=${BBT_DB_PASSWORD:-bbt_pw}

if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mysqladmin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    (mariadbd-safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for _ in $(seq 1 60); do
        mysqladmin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
fi
mysqladmin ping --silent

mariadb <<SQL
CREATE DATABASE IF NOT EXISTS bbt_user;
CREATE DATABASE IF NOT EXISTS BBT;
CREATE DATABASE IF NOT EXISTS bbt_market;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO '$DB_USER'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
mariadb bbt_user < "$here/user_schema.sql"
mariadb BBT < "$here/bbt_schema.sql"
mariadb bbt_market < "$here/market_data_schema.sql"
echo "MariaDB ready: Server=127.0.0.1;Port=3306;User ID=$DB_USER;Password=$DB_PASSWORD;Database=bbt_user;SslMode=Disabled"
