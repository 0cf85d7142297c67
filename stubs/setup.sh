#!/bin/sh
# Starts the built setup (SakuraZenSetup.exe) under Mono with the Windows stand-ins of stubs/ on its paths,
# from the temp folder: under Mono its install paths are relative to the working directory, and its admin
# step runs there. No argument installs, /uninstall uninstalls.
stubs=$(cd "$(dirname "$0")" && pwd)
. "$stubs/env.sh"
cd "${TMPDIR:-/tmp}"
exec mono "$stubs/../ZenSetup/bin/${CONFIGURATION:-Debug}/net48/SakuraZenSetup.exe" "$@"
