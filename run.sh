#!/usr/bin/env bash
# Builds the projects, then:
#   ./run.sh test                       runs the tests (under Xvfb when there is no display)
#   ./run.sh terminal <port> [options]  starts the terminal stand-in on <port> (such as /dev/ttyUSB9)
#   ./run.sh example <port> <arguments> runs the library example against it
#   ./run.sh installer                  starts the Terminal Installer (under Xvfb when there is no display)
set -euo pipefail
cd "$(dirname "$0")"

dotnet build TerminalInstaller.slnx -v quiet -nologo
# Serial ports on a pseudo-terminal under Mono (stubs/serialline.c)
gcc -shared -fPIC -o stubs/serialline.so stubs/serialline.c -ldl
export LD_PRELOAD="$PWD/stubs/serialline.so"
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a -s "-screen 0 1280x1024x24")

command="${1:-}"
shift || true
case "$command" in
  test)
    "${display[@]}" dotnet test tests --no-build
    ;;
  terminal)
    exec mono stubs/TerminalStandIn/bin/Debug/net48/TerminalStandIn.exe "$@"
    ;;
  example)
    exec mono EllaNex.SerialLoader/Example/bin/Debug/net48/Example.exe "$@"
    ;;
  installer)
    exec "${display[@]}" mono EllaNex.TerminalInstaller/src/bin/Debug/net48/TerminalInstaller.exe
    ;;
  *)
    echo "usage: $0 test | terminal <port> [options] | example <port> erase | example <port> load <package> [image files] | installer" >&2
    exit 2
    ;;
esac
