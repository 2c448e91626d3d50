#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds LanvaVel with its Linux stand-ins and runs
#                    the tests under Xvfb, ending with a line "N passed, N failed".
# bash run.sh start  builds, starts the licence server stand-in on this machine and LanvaVel
#                    under Xvfb (on the current display when DISPLAY is set).
set -uo pipefail
cd "$(dirname "$0")"
root=$PWD
need=()
for package in mono-complete libgdiplus xvfb xauth libgtk-3-0 python3; do
    dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi
dotnet build tests/LanvaVel.Tests -nologo -v:q || exit 1
# Mono's WinForms loads GTK2 and OpenCV's native library GTK3, and both in one process abort it:
# Mono gets a config whose GTK2 libraries map to one that does not exist.
mkdir -p bin
grep -vE 'dll="lib(gtk|gdk)-x11-2\.0' /etc/mono/config | sed '/<\/configuration>/d' > bin/mono.config
for lib in gtk gdk; do for suffix in "" .so; do
    echo "	<dllmap dll=\"lib$lib-x11-2.0$suffix\" target=\"libnot-loaded-$lib-x11-2.0.so\" os=\"!windows\"/>" >> bin/mono.config
done; done
echo '</configuration>' >> bin/mono.config
export MONO_CONFIG=$root/bin/mono.config MONO_REGISTRY_PATH=$root/stubs/registry
case "${1:-test}" in
test)
    xvfb-run -a -s "-screen 0 1920x1080x24" dotnet test tests/LanvaVel.Tests --no-build -nologo 2>&1 | tee bin/test.log
    status=${PIPESTATUS[0]}
    summary=$(grep -E '(Passed|Failed)!' bin/test.log | tail -1)
    failed=$(sed -E 's/.*Failed: *([0-9]+).*/\1/' <<<"$summary")
    passed=$(sed -E 's/.*Passed: *([0-9]+).*/\1/' <<<"$summary")
    echo "${passed:-0} passed, ${failed:-0} failed"
    exit "$status";;
start)
    port=${LANVAVEL_LICENCE_PORT:-8765}
    python3 stubs/licence_server.py "$port" &
    server=$!
    trap 'kill $server' EXIT
    export LANVAVEL_API_ROOTS=${LANVAVEL_API_ROOTS:-http://127.0.0.1:$port}
    if [ -n "${DISPLAY:-}" ]; then mono bin/Debug/net48/LanvaVel.exe
    else xvfb-run -a -s "-screen 0 1920x1080x24" mono bin/Debug/net48/LanvaVel.exe; fi;;
*) echo "usage: bash run.sh [test|start]"; exit 2;;
esac
