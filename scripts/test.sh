#!/usr/bin/env bash
# Builds the solution and runs its tests against the local PostgreSQL server.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/postgres.sh
dotnet test Application.sln
