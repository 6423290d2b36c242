#!/usr/bin/env bash
# Builds the stand-ins: the C ones into stubs/out/lib<name>.dll.so (what Mono loads for
# [DllImport("<name>.dll")]), the C# tools and servers into stubs/out/Tools.exe.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p out
for c in native/*.c; do
  [ -e "$c" ] || continue
  gcc -shared -fPIC -O2 -Wall -o "out/lib$(basename "$c" .c).dll.so" "$c"
done
mcs -nologo -out:out/Tools.exe -r:System.Web.Extensions -r:System.Net.Http tools/*.cs
