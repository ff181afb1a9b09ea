#!/usr/bin/env bash
# Test token: stands in for a user's signing token. Makes a self-signed test certificate and key,
# valid from now for 30 days, imports both into Mono's CurrentUser "My" store (under
# $XDG_CONFIG_HOME/.mono, else ~/.config/.mono) and prints the certificate's base64 (DER) for requests.
# Usage: stubs/make-test-token.sh [folder for token.pfx, token.cer, token.key]   (pfx password: test)
set -euo pipefail
dir=${1:-$(mktemp -d)}
mkdir -p "$dir"
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -keyout token.key -out token.pem -subj "/CN=Test Token/O=Test" -days 30 2>/dev/null
openssl x509 -in token.pem -outform DER -out token.cer
# Mono reads only PKCS#12 files made with the old algorithms.
openssl pkcs12 -export -in token.pem -inkey token.key -out token.pfx -passout pass:test \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c My token.cer >/dev/null
certmgr -importKey -c -p test My token.pfx >/dev/null
base64 -w0 token.cer
echo
