#!/usr/bin/env bash
# Builds the projects, then:
#   ./run.sh test                       runs the tests
#   ./run.sh terminal <port> [options]  starts the terminal stand-in on <port> (such as /dev/ttyUSB9)
#   ./run.sh example <port> <arguments> runs the library example against it
set -euo pipefail
cd "$(dirname "$0")"

dotnet build TerminalInstaller.slnx -v quiet -nologo
# Serial ports on a pseudo-terminal under Mono (stubs/serialline.c)
gcc -shared -fPIC -o stubs/serialline.so stubs/serialline.c -ldl
export LD_PRELOAD="$PWD/stubs/serialline.so"

command="${1:-}"
shift || true
case "$command" in
  test)
    dotnet test tests --no-build
    ;;
  terminal)
    exec mono stubs/TerminalStandIn/bin/Debug/net48/TerminalStandIn.exe "$@"
    ;;
  example)
    exec mono 001_SMM/Example/bin/Debug/net48/Example.exe "$@"
    ;;
  *)
    echo "usage: $0 test | terminal <port> [options] | example <port> erase | example <port> load <package> [image files]" >&2
    exit 2
    ;;
esac
