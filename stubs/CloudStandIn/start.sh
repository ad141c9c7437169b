#!/usr/bin/env bash
# Builds and starts the cloud stand-in (Program.cs: Google Drive, OneDrive/Graph, Dropbox, Cloud Storage, the
# OAuth sign-in pages and the release document) in the background, has the system trust the certificate
# authority it makes, maps the real host names to it in /etc/hosts, puts the xdg-open stand-in on PATH on a
# machine without a desktop, and returns once the stand-in answers over HTTPS under those names.
# Safe to run again: a stand-in that already answers is left running. `start.sh --restart` replaces it.
# Needs root (port 443, /etc/hosts, the system's certificate store), curl and update-ca-certificates.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export CLOUD_STANDIN_DATA="${CLOUD_STANDIN_DATA:-/var/lib/allalin-cloud-standin}"
# The release the update check finds on offer; the product's own builds are 1.0.x.
export CLOUD_STANDIN_RELEASE_VERSION="${CLOUD_STANDIN_RELEASE_VERSION-1.1.0}"
data="$CLOUD_STANDIN_DATA"
address="${CLOUD_STANDIN_ADDRESS:-127.0.0.1}"
hosts=(accounts.google.com oauth2.googleapis.com www.googleapis.com storage.googleapis.com
       www.dropbox.com api.dropboxapi.com content.dropboxapi.com
       graph.microsoft.com login.microsoftonline.com downloads.product.example)
mkdir -p "$data"

[ -z "$(tail -c1 /etc/hosts)" ] || echo >>/etc/hosts
for host in "${hosts[@]}"; do
  grep -Eq "^${address//./\\.}[[:space:]]+(.*[[:space:]])?${host//./\\.}([[:space:]]|$)" /etc/hosts \
    || echo "$address $host" >> /etc/hosts
done

# Answers with 401 to a Drive call without a token once it is up; $1 are extra curl options.
answers() { [ "$(curl -s -o /dev/null -w '%{http_code}' --max-time 5 "$@" https://www.googleapis.com/drive/v3/about)" = 401 ]; }

if [ "${1:-}" = --restart ] && [ -f "$data/standin.pid" ]; then
  kill "$(cat "$data/standin.pid")" 2>/dev/null || true
  for _ in $(seq 50); do answers -k || break; sleep 0.2; done
fi

if ! { [ -f "$data/ca.crt" ] && answers --cacert "$data/ca.crt"; }; then
  dotnet build "$here/CloudStandIn.csproj" -c Release -o "$data/bin" -nologo -v quiet >"$data/build.log" 2>&1 \
    || { cat "$data/build.log"; exit 1; }
  nohup dotnet "$data/bin/CloudStandIn.dll" >>"$data/standin.log" 2>&1 &
  echo $! >"$data/standin.pid"
  for _ in $(seq 120); do
    [ -f "$data/ca.crt" ] && answers --cacert "$data/ca.crt" && break
    kill -0 "$(cat "$data/standin.pid")" 2>/dev/null || { tail -20 "$data/standin.log"; exit 1; }
    sleep 0.5
  done
fi

trusted=/usr/local/share/ca-certificates/allalin-cloud-standin.crt
if ! cmp -s "$data/ca.crt" "$trusted"; then
  mkdir -p "$(dirname "$trusted")"
  cp "$data/ca.crt" "$trusted"
  update-ca-certificates >/dev/null
fi

# Sign-in opens the browser through xdg-open; a machine without a desktop gets the stand-in, ahead of the
# xdg-utils one that packages such as dunst bring, which finds no browser there.
if [ -z "${XDG_CURRENT_DESKTOP:-}" ] || ! command -v xdg-open >/dev/null; then
  install -m 755 "$here/../xdg-open" /usr/local/bin/xdg-open
fi

answers || { echo "The cloud stand-in does not answer at https://www.googleapis.com/ (see $data/standin.log)." >&2; exit 1; }
echo "Cloud stand-in answering for ${hosts[*]} (data in $data)."
