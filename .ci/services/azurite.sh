#!/usr/bin/env bash
# Azurite's blob service on 127.0.0.1:10000, for the Azure Blob tests. .ci/run installs it
# (npm azurite@3.35.0, the last that runs on Node 20) under /tmp/allalin-azurite.
set -euo pipefail
port=10000
bin=/tmp/allalin-azurite/node_modules/.bin/azurite-blob
if ! curl -s -o /dev/null "http://127.0.0.1:$port/"; then
  mkdir -p /tmp/allalin-azurite/data
  nohup "$bin" --blobHost 127.0.0.1 --blobPort $port --location /tmp/allalin-azurite/data \
    --skipApiVersionCheck --loose >/tmp/allalin-azurite.log 2>&1 &
fi
for _ in $(seq 100); do
  curl -s -o /dev/null "http://127.0.0.1:$port/" && exit 0
  sleep 0.2
done
echo "azurite did not answer on 127.0.0.1:$port" >&2
exit 1
