#!/usr/bin/env bash
# Builds everything and runs all tests under Xvfb, with Mono's local event log in a new folder and the
# SQL Server stand-in (stubs/SqlServerStandIn) on 127.0.0.1:14330, which it starts and stops.
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d)
dotnet build Gartatia.Util.slnx
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll 14330 "$work/catalogs" &
standin=$!
trap 'kill $standin; rm -rf "$work"' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do
    kill -0 $standin
    sleep 0.2
done
# LC_ALL=C gives Mono a default code page other than UTF-8.
LC_ALL=C MONO_EVENTLOG_TYPE="local:$work/eventlog" xvfb-run -a dotnet test tests --no-build
