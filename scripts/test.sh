#!/bin/bash
# Builds both parts and runs the tests under Mono, with the services of scripts/start.sh, which
# installs what is missing. Stops those services when the tests end.
set -e
cd "$(dirname "$0")/.."
trap 'bash scripts/stop.sh' EXIT
bash scripts/start.sh

# A test certificate made anew for each run, with its key, alone in a CurrentUser My store of the
# run's own (Mono keeps that store under $XDG_CONFIG_HOME/.mono). Mono's makecert makes it: of keys
# that openssl makes, Mono's store fails to pair about one in ten with its certificate.
export XDG_CONFIG_HOME=$PWD/.run/config
CERT=$PWD/.run/cert
rm -rf $XDG_CONFIG_HOME $CERT
mkdir -p $CERT
(cd $CERT && makecert -r -n "CN=welvaRa Test Signer" -p12 cert.pfx test cert.cer >/dev/null)
certmgr -importKey -c -p test My $CERT/cert.pfx >/dev/null
certmgr -add -c -p test My $CERT/cert.pfx >/dev/null

dotnet test Security.sln
