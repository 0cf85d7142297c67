#!/bin/sh
# The test command: installs what the build and the tests need (Debian/Ubuntu packages), builds the
# stand-ins of stubs/, both programs and the tests, and runs the tests under Mono in Xvfb with the
# stand-ins on their paths. xunit's results are left in tests/results.xml.
set -e
cd "$(dirname "$0")/.."
[ "$(id -u)" = 0 ] || sudo=sudo
$sudo apt-get update -qq
$sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete libgdiplus xvfb xauth libx11-dev libgl1-mesa-dev libgl1-mesa-dri xdotool >/dev/null
sh stubs/build.sh
dotnet build tests -nologo -v q
xunit=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net472/xunit.console.exe')
stubs=$PWD/stubs
. "$stubs/env.sh"
# a fresh HOME: Mono keeps HKEY_CURRENT_USER under it, and the tests write the saver's and the setup's keys
HOME=$(mktemp -d) xvfb-run -a -s "-screen 0 1280x720x24 +extension GLX" mono "$xunit" tests/bin/Debug/net48/ZenTests.dll -xml tests/results.xml
