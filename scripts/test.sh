#!/bin/bash
# Builds both parts and runs the tests under Mono, installing what is missing.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete
fi
dotnet test Security.sln
