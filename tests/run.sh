#!/usr/bin/env bash
# Installs Mono and libgdiplus when missing, builds every project and runs all tests, the web
# parser's against the web stand-in (stubs/web), which this script starts and stops.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v cert-sync >/dev/null || [ ! -e /usr/lib/libgdiplus.so ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libgdiplus ca-certificates-mono >/dev/null
fi
dotnet build NessusReport.slnx

web=$(mktemp -d)
python3 stubs/web/proxy.py tests/NessusReport.Tests/web.json "$web" &
proxy=$!
trap 'kill $proxy; rm -rf "$web"' EXIT
for _ in $(seq 100); do
    [ -e "$web/port" ] && break
    kill -0 $proxy && sleep 0.1
done
# The stand-in's CA is trusted by the test run alone, through its own XDG_CONFIG_HOME.
XDG_CONFIG_HOME="$web" cert-sync --quiet --user "$web/ca.crt"
http_proxy="http://127.0.0.1:$(cat "$web/port")" XDG_CONFIG_HOME="$web" dotnet test NessusReport.slnx --no-build
