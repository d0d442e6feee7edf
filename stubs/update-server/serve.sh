#!/usr/bin/env bash
# STAND-IN, not part of the product: replaces the maker's update and company-theme server, which
# can't be had here. Serves a folder of files over HTTPS on 127.0.0.1 with `openssl s_server -WWW`
# (e.g. download/latest.json, download/latest.json.sig, theme/theme.json and the packs they name).
# A self-signed certificate for 127.0.0.1 is made at start in STATE_DIR (cert.pem, key.pem); a
# client trusts it through SSL_CERT_FILE=STATE_DIR/cert.pem.
#
# Usage: serve.sh FOLDER PORT [STATE_DIR]   (STATE_DIR defaults to a new temp folder)
# The Linux program reaches it through company/company.json beside the program:
#   {"id": "<company id>", "feed": "https://127.0.0.1:PORT/"}
set -euo pipefail
root=$(cd "${1:?folder to serve}" && pwd)
port=${2:?port}
state=${3:-$(mktemp -d)}
mkdir -p "$state"
openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 7 \
  -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
  -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
echo "serving $root on https://127.0.0.1:$port/ ; SSL_CERT_FILE=$state/cert.pem" >&2
cd "$root"
exec openssl s_server -WWW -quiet -accept "127.0.0.1:$port" -cert "$state/cert.pem" -key "$state/key.pem"
