#!/usr/bin/env bash
# Builds the library and runs its tests, starting the servers they need on this machine:
# redis-server, and the Service Bus stand-in under stubs/servicebus with a certificate made here.
set -euo pipefail
cd "$(dirname "$0")/.."

export REDIS_CONNECTION_STRING="${REDIS_CONNECTION_STRING:-localhost:6379}"
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --port 6379 --bind 127.0.0.1 --save '' --appendonly no --daemonize yes
  for _ in $(seq 50); do redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break; sleep 0.1; done
fi

# The stand-in's certificate, trusted by the test process only (SSL_CERT_DIR), not by the system store.
export SERVICEBUS_CONNECTION_STRING="${SERVICEBUS_CONNECTION_STRING:-Endpoint=sb://127.0.0.1:5380/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=c3RhbmQtaW4=;UseDevelopmentEmulator=true}"
certs="$PWD/stubs/servicebus/certs"
if [ ! -f "$certs/cert.pem" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
fi
export SSL_CERT_DIR="/etc/ssl/certs:$certs"
if ! curl -s -o /dev/null http://127.0.0.1:5380/; then
  (cd stubs/servicebus && npm ci --no-audit --no-fund --silent)
  nohup node stubs/servicebus/server.js --cert "$certs/cert.pem" --key "$certs/key.pem" --http-port 5380 \
    >stubs/servicebus/server.log 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null http://127.0.0.1:5380/ && break; sleep 0.1; done
fi

dotnet build example/Example.csproj
dotnet test tests/CYVITIX.Services.Messaging.Tests/CYVITIX.Services.Messaging.Tests.csproj --logger "console;verbosity=normal"
