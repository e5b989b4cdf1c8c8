#!/usr/bin/env bash
# Installs Mono and libgdiplus when missing, builds every project and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v cert-sync >/dev/null || [ ! -e /usr/lib/libgdiplus.so ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libgdiplus ca-certificates-mono >/dev/null
fi
dotnet build NessusReport.slnx
dotnet test NessusReport.slnx --no-build
