#!/usr/bin/env bash
# Builds the win32 stand-in (win32.c) into lib/, once under each Windows DLL name it stands for.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/lib"
gcc -shared -fPIC -O2 -o "$here/lib/libwin32stub.so" "$here/win32.c" -lpthread
for dll in kernel32 sas wtsapi32 advapi32 user32; do
  ln -sf libwin32stub.so "$here/lib/$dll.dll"
  ln -sf libwin32stub.so "$here/lib/lib$dll.so"
done
