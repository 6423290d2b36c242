#!/usr/bin/env bash
# Starts the program on the stand-ins, with the arguments given: bash stubs/run.sh --selftest r.txt
here=$(cd "$(dirname "$0")" && pwd)
exec "$here/env.sh" mono "$here/../src/bin/Debug/net48/ZeroDrag.exe" "$@"
