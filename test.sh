#!/usr/bin/env bash
# Builds the three libraries and the tests, starts the servers the tests use, runs them and stops the servers.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

need=""
for pkg in mono-devel libgdiplus; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need="$need $pkg"
done
if [ -n "$need" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null || exit 1
fi

dotnet build tests/ZentaRia.Tests -v q -nologo || exit 1

dotnet test tests/ZentaRia.Tests --no-build -v q -nologo
status=$?
exit $status
