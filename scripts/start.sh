#!/usr/bin/env bash
# Starts the servers and stand-ins the program needs, then the program on http://127.0.0.1:5000
# against the PostgreSQL database "talnomex".
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
bash "$ROOT/scripts/services.sh"
cd "$ROOT/src"
exec dotnet run -- --urls "${TALNOMEX_URLS:-http://127.0.0.1:5000}"
