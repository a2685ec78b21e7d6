#!/bin/bash
# Starts, on this machine only, MariaDB (its own data folder under .run/, port 3307) with the
# database and user that DefaultDb names. scripts/stop.sh stops what this started.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
RUN=$ROOT/.run
PACKAGES="mono-complete mariadb-server"
for p in $PACKAGES; do
    dpkg -s $p >/dev/null 2>&1 || MISSING="$MISSING $p"
done
if [ -n "$MISSING" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $MISSING >/dev/null
fi
mkdir -p $RUN

if [ ! -d $RUN/db/mysql ]; then
    mariadb-install-db --no-defaults --datadir=$RUN/db --user=root >$RUN/mariadb-install.log
fi
mariadbd --no-defaults --datadir=$RUN/db --socket=$RUN/mariadb.sock --port=3307 --bind-address=127.0.0.1 \
    --user=root --pid-file=$RUN/mariadb.pid --log-error=$RUN/mariadb.err &
for i in $(seq 60); do
    mariadb-admin --socket=$RUN/mariadb.sock -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb --socket=$RUN/mariadb.sock -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS renrorex;
CREATE USER IF NOT EXISTS 'renrorex'@'localhost' IDENTIFIED BY 'renrorex';
CREATE USER IF NOT EXISTS 'renrorex'@'127.0.0.1' IDENTIFIED BY 'renrorex';
GRANT ALL ON renrorex.* TO 'renrorex'@'localhost';
GRANT ALL ON renrorex.* TO 'renrorex'@'127.0.0.1';
SQL
