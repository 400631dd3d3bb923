#!/usr/bin/env bash
# Makes certificates for the stand-in for the cloud API that the agent talks to.
# For local runs and tests only: creates, at run time, a local CA and a
# "localhost" server certificate (plus localhost.pfx for the stand-in), and adds
# the CA to Mono's trust store for the current user. Nothing here is committed.
# Usage: bash stubs/make-cert.sh [output folder]   (default: stubs/certs)
set -euo pipefail

repo_root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
out="${1:-$repo_root/stubs/certs}"
mkdir -p "$out"
cd "$out"

# Local CA: key and self-signed certificate. The name gets a random suffix so
# that cert-sync on a re-run does not confuse the new CA with the old one (both
# would have the same file name in Mono's store, and the new one would be lost).
openssl req -x509 -new -newkey rsa:2048 -nodes -sha256 -days 30 \
  -keyout ca.key -out ca.pem -subj "/CN=Local test CA $(openssl rand -hex 4)" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,keyCertSign,cRLSign"

# Server key and certificate for localhost, signed by the CA.
openssl req -new -newkey rsa:2048 -nodes -sha256 \
  -keyout localhost.key -out localhost.csr -subj "/CN=localhost"
cat > localhost.ext <<'EXT'
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost
EXT
openssl x509 -req -in localhost.csr -CA ca.pem -CAkey ca.key -CAcreateserial \
  -days 30 -sha256 -extfile localhost.ext -out localhost.pem

# PKCS#12 with legacy encryption, which Mono can read (empty password).
openssl pkcs12 -export -inkey localhost.key -in localhost.pem -out localhost.pfx \
  -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1

# Trust the CA in Mono for the current user.
cert-sync --user ca.pem

echo "certificates written to $out"
