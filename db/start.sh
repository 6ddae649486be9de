#!/usr/bin/env bash
# Starts Debian's MariaDB on 127.0.0.1:33066 with a scratch data folder,
# creates the account of src/appsettings.json and loads db/schema.sql.
# Running it again while the server is up does no harm.
set -e
PATH=$PATH:/usr/sbin
cd "$(dirname "$0")"
DATA=${USAGEREPORT_DB:-/tmp/usagereport-db}
SOCK=$DATA/mariadb.sock
sql() { mariadb --no-defaults --socket="$SOCK" -uroot "$@"; }

if ! sql -e 'SELECT 1' >/dev/null 2>&1; then
    if [ ! -d "$DATA/mysql" ]; then
        mariadb-install-db --no-defaults --user=root --datadir="$DATA" >"$DATA.install.log" 2>&1
    fi
    mariadbd --no-defaults --user=root --datadir="$DATA" --socket="$SOCK" \
        --bind-address=127.0.0.1 --port=33066 --log-error="$DATA/error.log" \
        </dev/null >/dev/null 2>&1 &
    for _ in $(seq 60); do
        sql -e 'SELECT 1' >/dev/null 2>&1 && break
        sleep 1
    done
fi

sql <<SQL
DROP USER IF EXISTS ''@'localhost', ''@'$(hostname)';
CREATE USER IF NOT EXISTS 'usagereport'@'%' IDENTIFIED BY 'usagereport';
GRANT ALL PRIVILEGES ON *.* TO 'usagereport'@'%';
SQL
sql < schema.sql
echo "MariaDB is up on 127.0.0.1:33066"
