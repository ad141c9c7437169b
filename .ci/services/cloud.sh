#!/usr/bin/env bash
# Starts the cloud stand-in (stubs/CloudStandIn) that the Google Drive, OneDrive, Dropbox and Cloud Storage
# provider tests, the browser sign-in and the update check talk to under the real host names, and returns
# once it answers. Uses curl and update-ca-certificates (ca-certificates) from .ci/packages.txt.
set -euo pipefail
cd "$(dirname "$0")/../.."
bash stubs/CloudStandIn/start.sh
