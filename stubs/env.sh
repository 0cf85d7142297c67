# Sourced by the start scripts and the test command, with $stubs set to this folder: puts the Windows
# stand-ins where DllImport and Process.Start look for them, and Mono's config without its gdi32 map.
export LD_LIBRARY_PATH="$stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$stubs:$stubs/lib:$PATH" MONO_CONFIG="$stubs/lib/mono.config"
