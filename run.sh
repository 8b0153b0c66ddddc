#!/usr/bin/env bash
# Builds the projects and runs the tests (./run.sh test).
set -euo pipefail
cd "$(dirname "$0")"

case "${1:-}" in
  test)
    dotnet build TerminalInstaller.slnx
    dotnet test tests --no-build
    ;;
  *)
    echo "usage: $0 test" >&2
    exit 2
    ;;
esac
