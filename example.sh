#!/usr/bin/env bash
# Runs the example under Mono: starts vsftpd and the SQL Server stand-in, runs example/, stops them.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
. servers/servers.sh

install_packages mono-devel libgdiplus vsftpd || exit 1
dotnet build example -v q -nologo | grep -E " error |rror\(s\)" | grep -v " 0 Error" ; [ "${PIPESTATUS[0]}" = 0 ] || exit 1

trap stop_servers EXIT
start_ftp && start_sql >/dev/null || exit 1

mono example/bin/Debug/net48/Example.exe
