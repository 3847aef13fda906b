#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout.
# Installs and starts what the tests need, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."

# Stand-ins for outside services (README, "Stand-ins"); each is stopped when this script ends.
standins="$(mktemp -d)"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$standins"' EXIT
wait_port() { for _ in $(seq 1 50); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "port $1 did not open" >&2; return 1; }

# Amazon S3, S3-compatible and Backblaze B2: npm s3rver, bucket "mirito", key S3RVER / S3RVER.
npm install --silent --no-save --no-audit --no-fund --prefix "$standins/npm" s3rver@3.7.1 >/dev/null
node "$standins/npm/node_modules/s3rver/bin/s3rver.js" -d "$standins/s3" -a 127.0.0.1 -p 4568 \
  --configure-bucket mirito --no-vhost-buckets --silent &
pids+=($!)
wait_port 4568
export MIRITO_TEST_S3=http://127.0.0.1:4568/mirito

# Google Drive, Dropbox, OneDrive (Business), Box, Yandex.Disk and their token endpoints.
python3 stubs/cloud_api.py "$standins/cloud" 5080 >/dev/null &
pids+=($!)
wait_port 5080
export MIRITO_CLOUD_API=http://127.0.0.1:5080

dotnet build MiriTo.sln
dotnet test MiriTo.sln --no-build
