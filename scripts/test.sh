#!/bin/bash
# Builds both parts and runs the tests under Mono, with the services of scripts/start.sh, which
# installs what is missing. Stops those services when the tests end.
set -e
cd "$(dirname "$0")/.."
trap 'bash scripts/stop.sh' EXIT
bash scripts/start.sh

# A test certificate made anew for each run, with its key, alone in a CurrentUser My store of the
# run's own (Mono keeps that store under $XDG_CONFIG_HOME/.mono).
export XDG_CONFIG_HOME=$PWD/.run/config
CERT=$PWD/.run/cert
rm -rf $XDG_CONFIG_HOME $CERT
mkdir -p $CERT
openssl req -x509 -newkey rsa:2048 -keyout $CERT/key.pem -out $CERT/cert.pem -days 30 -nodes \
    -subj "/CN=welvaRa Test Signer" 2>/dev/null
openssl pkcs12 -export -in $CERT/cert.pem -inkey $CERT/key.pem -out $CERT/cert.pfx -passout pass:test \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
openssl x509 -in $CERT/cert.pem -outform der -out $CERT/cert.cer
certmgr -importKey -c -p test My $CERT/cert.pfx >/dev/null
certmgr -add -c My $CERT/cert.cer >/dev/null

dotnet test Security.sln
