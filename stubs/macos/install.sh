#!/usr/bin/env bash
# Builds the macOS frameworks stand-in (macos_frameworks.c) and installs it, as root, at the
# framework paths that IOSurfaceInterop names, with the libdl.dylib it imports dlopen/dlsym from.
set -euo pipefail
frameworks=/System/Library/Frameworks
library=$frameworks/OpenGL.framework/OpenGL
mkdir -p $frameworks/{OpenGL,IOSurface,CoreFoundation}.framework
gcc -shared -fPIC -O2 -Wall -o "$library" "$(dirname "$0")/macos_frameworks.c" -lGL -lX11 -lpthread
ln -sf "$library" $frameworks/IOSurface.framework/IOSurface
ln -sf "$library" $frameworks/CoreFoundation.framework/CoreFoundation
ln -sf "/lib/$(gcc -print-multiarch)/libdl.so.2" /usr/lib/libdl.dylib
