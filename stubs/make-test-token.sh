#!/usr/bin/env bash
# Test token: stands in for a user's signing token. Makes a self-signed test certificate and key,
# valid from now for 30 days, imports both into Mono's CurrentUser "My" store (under
# $XDG_CONFIG_HOME/.mono, else ~/.config/.mono) and prints the certificate's base64 (DER) for requests.
# Usage: stubs/make-test-token.sh [folder for token.pfx, token.cer, token.key]   (pfx password: test)
set -euo pipefail
dir=${1:-$(mktemp -d)}
mkdir -p "$dir"
cd "$dir"
# Mono finds no private key when a private parameter is shorter than its full length: make keys until none is.
full_length() {
  openssl rsa -in token.key -noout -text 2>/dev/null | awk '
    /^[a-zA-Z]/ { name = $1; first = 1; next }
    { gsub(/[ :]/, ""); if (first && substr($0, 1, 2) == "00") $0 = substr($0, 3); first = 0; len[name] += length($0) / 2 }
    END { exit !(len["privateExponent:"] == 256 && len["exponent1:"] == 128 && len["exponent2:"] == 128 && len["coefficient:"] == 128) }'
}
until openssl req -x509 -newkey rsa:2048 -nodes -sha256 -keyout token.key -out token.pem -subj "/CN=Test Token/O=Test" -days 30 2>/dev/null && full_length; do :; done
openssl x509 -in token.pem -outform DER -out token.cer
# Mono reads only PKCS#12 files made with the old algorithms.
openssl pkcs12 -export -in token.pem -inkey token.key -out token.pfx -passout pass:test \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c My token.cer >/dev/null
certmgr -importKey -c -p test My token.pfx >/dev/null
base64 -w0 token.cer
echo
