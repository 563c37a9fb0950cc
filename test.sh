#!/usr/bin/env bash
# Builds both parts and runs every test, with the stand-ins under stubs/ and a local SMTP server
# (Debian's python3-aiosmtpd) running on 127.0.0.1 for as long as the tests run.
set -euo pipefail
cd "$(dirname "$0")"

# The settings the tests and the example read: every server is on this machine.
export RENVIVO_LICENCE_URL="${RENVIVO_LICENCE_URL:-http://127.0.0.1:5071/}"
export RENVIVO_SMTP_PORT="${RENVIVO_SMTP_PORT:-2525}"
export RENVIVO_BILLSHARE_URL="${RENVIVO_BILLSHARE_URL:-http://127.0.0.1:5072/}"
export RENVIVO_UPDATE_URL="${RENVIVO_UPDATE_URL:-https://127.0.0.1:5073/download/latest-win7.json}"
export RENVIVO_UPDATE_STUB_DIR="${RENVIVO_UPDATE_STUB_DIR:-$(mktemp -d)}"
export RENVIVO_DATA_DIR="${RENVIVO_DATA_DIR:-$(mktemp -d)}"   # the program's own files (config, logs, cache) go here in tests

dotnet build GarroTo.slnx -nologo -v q

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
start() { "$@" >/dev/null 2>&1 & pids+=($!); }
wait_port() { for _ in $(seq 1 100); do (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "port $1 did not open" >&2; return 1; }

start /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$RENVIVO_SMTP_PORT"
wait_port "$RENVIVO_SMTP_PORT"

# The stand-ins under stubs/, each on the URL the tests read:
# the vendor's licence server (always refuses), its bill page service (stores each PDF and serves it)
# and its update server (manifest, installer, Munim questions; serving RENVIVO_UPDATE_STUB_DIR).
stub() { local port="${2##*:}"; port="${port%%/*}"; start dotnet "stubs/$1/bin/Debug/net10.0/$1.dll" --urls "$2" "${@:3}"; wait_port "$port"; }
stub LicenceServer "$RENVIVO_LICENCE_URL"
stub BillShareServer "$RENVIVO_BILLSHARE_URL"
stub UpdateServer "${RENVIVO_UPDATE_URL%%/download/*}" --root "$RENVIVO_UPDATE_STUB_DIR"

# The runs' counts, added up into one closing line.
out=$(mktemp)
status=0
dotnet test GarroTo.slnx --no-build -nologo | tee "$out" || status=$?
grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$out" | awk '{f += $2; p += $4} END {print "tests: " p+0 " passed, " f+0 " failed"}'
rm -f "$out"
exit "$status"
