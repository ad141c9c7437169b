#!/usr/bin/env bash
# moto_server (on the machine image) on 127.0.0.1:5000, for the S3 tests.
set -euo pipefail
port=5000
# moto lives in the image's pyenv; a shell that did not load pyenv's profile still finds it there.
command -v moto_server >/dev/null || export PATH="$HOME/.pyenv/shims:$PATH"
if ! curl -s -o /dev/null "http://127.0.0.1:$port/"; then
  nohup moto_server -H 127.0.0.1 -p $port >/tmp/allalin-moto.log 2>&1 &
fi
for _ in $(seq 100); do
  curl -s -o /dev/null "http://127.0.0.1:$port/" && exit 0
  sleep 0.2
done
echo "moto_server did not answer on 127.0.0.1:$port" >&2
exit 1
