#!/bin/bash
# Starts, on this machine only, MariaDB (its own data folder under .run/, port 3307) with the
# database and user that DefaultDb names and the example site's table, then serves the example
# site (example/Web, at /) and the portal stand-in (stubs/Portal, at /Portal/) on
# http://127.0.0.1:8080/ through nginx and fastcgi-mono-server4. scripts/stop.sh stops them.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD
RUN=$ROOT/.run
PACKAGES="mono-complete mariadb-server nginx mono-fastcgi-server4 libgdiplus curl"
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
    --user=root --pid-file=$RUN/mariadb.pid --log-error=$RUN/mariadb.err >/dev/null 2>&1 &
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
mariadb --socket=$RUN/mariadb.sock -uroot renrorex < example/schema.sql

dotnet build -v q -nologo example/Web/ExampleWeb.csproj
cat > $RUN/nginx.conf <<CONF
user root;
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx.err;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/nginx-body;
    client_max_body_size 20m;
    server {
        listen 127.0.0.1:8080;
        root $ROOT/example/Web;
        location / {
            index Default.aspx;
            fastcgi_index Default.aspx;
            include /etc/nginx/fastcgi_params;
            fastcgi_pass 127.0.0.1:9091;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:$ROOT/example/Web/,/Portal/:$ROOT/stubs/Portal/ \
    /socket=tcp:127.0.0.1:9091 >$RUN/fastcgi.log 2>&1 &
echo $! > $RUN/fastcgi.pid
nginx -c $RUN/nginx.conf >/dev/null 2>&1 &
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break
    sleep 1
done
echo "Serving http://127.0.0.1:8080/"
