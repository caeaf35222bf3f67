#!/usr/bin/env bash
# Builds the library and runs its tests, starting the servers they need on this machine.
set -euo pipefail
cd "$(dirname "$0")/.."

export REDIS_CONNECTION_STRING="${REDIS_CONNECTION_STRING:-localhost:6379}"
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --port 6379 --bind 127.0.0.1 --save '' --appendonly no --daemonize yes
  for _ in $(seq 50); do redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break; sleep 0.1; done
fi

dotnet build example/Example.csproj
dotnet test tests/CYVITIX.Services.Messaging.Tests/CYVITIX.Services.Messaging.Tests.csproj --logger "console;verbosity=normal"
