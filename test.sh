#!/usr/bin/env bash
# Builds the three libraries and the tests, starts the servers the tests use, runs them and stops the servers.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
. servers/servers.sh

install_packages mono-devel libgdiplus vsftpd python3-aiosmtpd || exit 1
dotnet build tests/ZentaRia.Tests -v q -nologo || exit 1

trap stop_servers EXIT
start_ftp && start_smtp && start_whois taken-domain.com && start_sql || exit 1

dotnet test tests/ZentaRia.Tests --no-build -nologo --logger "console;verbosity=normal" | tee "$ZR_RUN/test.log"
status=${PIPESTATUS[0]}
passed=$(grep -E '^\s+Passed: +[0-9]+' "$ZR_RUN/test.log" | grep -oE '[0-9]+' | tail -1)
failed=$(grep -E '^\s+Failed: +[0-9]+' "$ZR_RUN/test.log" | grep -oE '[0-9]+' | tail -1)
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
exit "$status"
