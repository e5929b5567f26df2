#!/bin/sh
# Stand-in for the P2Pc certificate authority (outside code, not part of P2Pc):
# plays the one CA that the programs trust, with openssl.
# usage: stubs/ca.sh <folder> [nick ...]
#  makes the CA in <folder> once (cacert.pem, its key ca-key.pem), then issues,
#  for each nick N (a mail address), N-cert.der (X.509 DER, RSA 1024, subject
#  ending in emailAddress=N) and N-key.pem.der (unencrypted PKCS#8 DER).
set -e
dir=$1; shift
mkdir -p "$dir"; cd "$dir"
if [ ! -f cacert.pem ]; then
  openssl req -x509 -newkey rsa:1024 -nodes -sha1 -days 3650 -keyout ca-key.pem -out cacert.pem \
    -subj "/O=P2Pc/CN=P2Pc CA/emailAddress=rootadmin@ca.example" 2>/dev/null
fi
for nick in "$@"; do
  openssl req -newkey rsa:1024 -nodes -keyout "$nick-key.pem" -out "$nick.csr" \
    -subj "/O=P2Pc/CN=$nick/emailAddress=$nick" 2>/dev/null
  openssl x509 -req -in "$nick.csr" -CA cacert.pem -CAkey ca-key.pem -CAcreateserial -sha1 -days 3650 \
    -outform DER -out "$nick-cert.der" 2>/dev/null
  openssl pkcs8 -topk8 -nocrypt -in "$nick-key.pem" -outform DER -out "$nick-key.pem.der"
  rm -f "$nick.csr" "$nick-key.pem"
done
