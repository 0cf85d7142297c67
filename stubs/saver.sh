#!/bin/sh
# Starts the built saver (SakuraZen.scr) under Mono with the Windows stand-ins of stubs/ on its paths.
# Arguments as Windows passes them: /s, /p <window id>, /c, /c:<window id>, or none.
stubs=$(cd "$(dirname "$0")" && pwd)
. "$stubs/env.sh"
exec mono "$stubs/../ZenSaver/bin/${CONFIGURATION:-Debug}/net48/SakuraZen.scr" "$@"
