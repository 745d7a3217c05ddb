#!/usr/bin/env bash
# Starts the three stand-ins (cloud API, card terminal, receipt printer) and DalteZa pointed at
# them, in a fresh data folder. Build first: dotnet build tests/DalteZa.Tests
set -euo pipefail
cd "$(dirname "$0")/.."
data=$(mktemp -d)
mkdir -p "$data/DalteZa"
cat > "$data/DalteZa/settings.json" <<JSON
{"api.url":"http://127.0.0.1:8080","payterm.host":"127.0.0.1","payterm.port":"8888",
 "printer.type":"escpos","printer.interface":"tcp","printer.address":"127.0.0.1:9100",
 "peer.address":"127.0.0.1"}
JSON
mono stubs/bin/Debug/net48/Stubs.exe --api-port 8080 --terminal-port 8888 --decline-above 100.00 \
     --printer-port 9100 --printer-out "$data/printer.bin" &
stubs=$!
trap 'kill $stubs' EXIT
sleep 1
echo "data folder: $data/DalteZa (tickets in $data/printer.bin)"
run="mono bin/Debug/net48/DalteZa.exe"
if [ -z "${DISPLAY:-}" ]; then run="xvfb-run -a $run"; fi
XDG_CONFIG_HOME="$data" MONO_IOMAP=all $run
