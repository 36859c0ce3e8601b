#!/usr/bin/env bash
# Builds the launcher and runs it in game/ against the sample repository in stubs/, served by
# nginx on 127.0.0.1:8089. Options are passed on: ./start.sh, ./start.sh --check, ./start.sh --full
set -eu
cd "$(dirname "$0")"
dotnet build src -nologo -v quiet
mkdir -p game
# -u keeps a launcher that a self-update installed, until the next build.
cp -u src/bin/Debug/net48/ATLauncher.exe game/
# Kept when present, so that another address can be tried.
[ -f game/ATLauncher.update-url.txt ] || echo "http://127.0.0.1:8089/" > game/ATLauncher.update-url.txt
nginx -p "$PWD/stubs/" -e stderr -c nginx.conf &
trap 'kill $!' EXIT
until (: < /dev/tcp/127.0.0.1/8089) 2> /dev/null; do sleep 0.1; done
mono game/ATLauncher.exe "$@"
