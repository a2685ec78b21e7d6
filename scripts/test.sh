#!/bin/bash
# Builds both parts and runs the tests under Mono, with the services of scripts/start.sh, which
# installs what is missing. Stops those services when the tests end.
set -e
cd "$(dirname "$0")/.."
trap 'bash scripts/stop.sh' EXIT
bash scripts/start.sh
dotnet test Security.sln
