#!/usr/bin/env bash
# Runs a command with the stand-ins in place: Windows' tools on PATH, the driver and user32
# stand-ins on LD_LIBRARY_PATH, the website, DNS and region-server stand-ins started on 127.0.0.1
# (and stopped after), ZERODRAG_API, ZERODRAG_DNS and ZERODRAG_PING pointing the program at them.
set -uo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export ZD_STUBS_STATE=${ZD_STUBS_STATE:-/tmp/zerodrag-stubs}
mkdir -p "$ZD_STUBS_STATE"
export PATH="$here/bin:$PATH"
export LD_LIBRARY_PATH="$here/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
pids=()
start() { # name, then the server's arguments
  mono "$here/out/Tools.exe" "$@" >"$ZD_STUBS_STATE/$1.log" 2>&1 & pids+=($!)
}
trap 'for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done' EXIT
rm -f "$ZD_STUBS_STATE/DnsServer.log"; start DnsServer "$here/dns-hosts.txt" 127.0.0.1; export ZERODRAG_DNS=127.0.0.1
for i in {1..50}; do grep -qs listening "$ZD_STUBS_STATE/DnsServer.log" && break; sleep 0.1; done
start Website "$here/site" 18080; export ZERODRAG_API=http://127.0.0.1:18080
for i in $(seq 100); do (: </dev/tcp/127.0.0.1/18080) 2>/dev/null && break; sleep 0.1; done
start RegionServer 127.0.0.1; export ZERODRAG_PING=127.0.0.1
for i in $(seq 100); do (: </dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
"$@"
