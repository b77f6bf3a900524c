#!/usr/bin/env bash
# Builds the program and runs all tests: starts what they need first (scripts/services.sh).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
bash "$ROOT/scripts/services.sh"
dotnet test "$ROOT/tests/Talnomex.Backend.Tests" "$@"
