#!/bin/sh
# Builds the Windows stand-ins: one native library reached under the four DLL names, and the preview pane.
set -e
cd "$(dirname "$0")"
mkdir -p lib
cc -O2 -shared -fPIC -Wall -o lib/libwin32.so win32.c -Wl,--no-as-needed -lGL -lX11
for n in user32 gdi32 opengl32 kernel32; do ln -sf libwin32.so lib/lib$n.so; done
cc -O2 -Wall -o lib/previewpane previewpane.c -lX11
# Mono maps gdi32 to libgdiplus; the stand-ins run with a copy of its config without that map.
sed '/dll="gdi32/d' /etc/mono/config > lib/mono.config
