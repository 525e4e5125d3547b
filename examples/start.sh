#!/usr/bin/env bash
# Starts the backend stand-in on loopback, points the plug-in's settings at it, and runs the example
# host on a model file: bash examples/start.sh examples/Host/house.model
set -euo pipefail
cd "$(dirname "$0")/.."
model="${1:?usage: examples/start.sh <model file>}"
port="${LASERFISH_BACKEND_PORT:-8787}"
dotnet build examples/Host/Host.csproj -nologo -v q >/dev/null
LASERFISH_BACKEND_PORT="$port" LASERFISH_SUPABASE_KEY="${LASERFISH_SUPABASE_KEY:-local-key}" python3 stubs/backend/backend.py &
backend=$!
trap 'kill $backend 2>/dev/null || true' EXIT
for _ in $(seq 50); do
  python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/payment/jobs')" 2>/dev/null && break
  sleep 0.1
done
export LASERFISH_PAYMENT_URL="http://127.0.0.1:$port/payment"
export LASERFISH_SUPABASE_URL="http://127.0.0.1:$port"
export LASERFISH_SUPABASE_KEY="${LASERFISH_SUPABASE_KEY:-local-key}"
mono examples/Host/bin/Debug/net48/Host.exe "$model"
