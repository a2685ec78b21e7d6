#!/bin/bash
# Stops what scripts/start.sh started.
cd "$(dirname "$0")/.."
RUN=$PWD/.run
for p in nginx fastcgi; do
    [ -f $RUN/$p.pid ] && kill $(cat $RUN/$p.pid) 2>/dev/null && rm -f $RUN/$p.pid
done
[ -f $RUN/mariadb.pid ] && kill $(cat $RUN/mariadb.pid) 2>/dev/null
for i in $(seq 60); do
    [ -f $RUN/mariadb.pid ] || break
    sleep 0.5
done
true
