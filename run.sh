#!/usr/bin/env bash
# ./run.sh test                    builds the program and its tests and runs them under Mono and Xvfb
# ./run.sh start [tool key=value]  builds the program and starts it: the main window, or one tool on the command line
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mono-devel libgdiplus xvfb xauth >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mono-devel libgdiplus xvfb xauth
fi
x() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
case "${1:-test}" in
  test)
    dotnet build tests/Ralvaro.Tests.csproj -nologo -v:q
    packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
    x mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Ralvaro.Tests.dll -noshadow ;;
  start)
    shift
    dotnet build src/Ralvaro.csproj -nologo -v:q
    x mono src/bin/Debug/net48/Ralvaro.exe "$@" ;;
  *) echo "usage: $0 test | start [tool key=value ...]" >&2; exit 2 ;;
esac
