#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:14330, runs the tests and
# the example against it, and stops it again.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/SqlServer
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 src/schema.sql &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do kill -0 $server; sleep 0.2; done
dotnet test tests
dotnet build example
mono example/bin/Debug/net48/Example.exe
