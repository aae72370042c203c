#!/usr/bin/env bash
# Points the servers' host names at this machine and makes Mono trust the stand-in servers'
# certificate (run as root). The /etc/hosts mapping is the setting that sends the program to
# stubs/servers.py. Prints nothing on success; writes the certificate into CERT_DIR.
set -euo pipefail
dir=${1:?usage: hosts.sh CERT_DIR}
mkdir -p "$dir"
names="fastcat-account.example speed.cloudflare.com diag-server.example"
if ! grep -q '# fastcat stand-in servers' /etc/hosts; then
  echo "127.0.0.1 $names # fastcat stand-in servers" >> /etc/hosts
fi
if [ ! -f "$dir/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=FastCat stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=fastcat-account.example" \
    -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:fastcat-account.example,DNS:speed.cloudflare.com\nextendedKeyUsage=serverAuth\n' > "$dir/ext.cnf"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 3650 -extfile "$dir/ext.cnf" -out "$dir/server.crt" 2>/dev/null
fi
cp "$dir/ca.crt" /usr/local/share/ca-certificates/fastcat-standin.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
