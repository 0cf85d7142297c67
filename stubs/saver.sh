#!/bin/sh
# Starts the built saver (SakuraZen.scr) under Mono with the Windows stand-ins of stubs/ on its paths.
# Arguments as Windows passes them: /s, /p <window id>, /c, /c:<window id>, or none.
here=$(cd "$(dirname "$0")" && pwd)
export LD_LIBRARY_PATH="$here/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$here:$here/lib:$PATH" MONO_CONFIG="$here/lib/mono.config"
exec mono "$here/../001_ZenSaver/bin/${CONFIGURATION:-Debug}/net48/SakuraZen.scr" "$@"
