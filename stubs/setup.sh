#!/bin/sh
# Starts the built setup (SakuraZenSetup.exe) under Mono with the Windows stand-ins of stubs/ on its paths,
# from the temp folder: under Mono its install paths are relative to the working directory, and its admin
# step runs there. No argument installs, /uninstall uninstalls.
here=$(cd "$(dirname "$0")" && pwd)
export LD_LIBRARY_PATH="$here/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$here:$here/lib:$PATH" MONO_CONFIG="$here/lib/mono.config"
cd "${TMPDIR:-/tmp}"
exec mono "$here/../002_ZenSetup/bin/${CONFIGURATION:-Debug}/net48/SakuraZenSetup.exe" "$@"
