#!/bin/sh
# Test certificates for the relay stand-in (stubs/relay/Relay.cs), which RelayClient reaches over
# TLS 1.2 and only with a certificate that holds for the name it dialled. Makes a test CA and a
# certificate for localhost and 127.0.0.1, writes out/ca.crt and out/localhost.pfx (password
# "relay", in the legacy PKCS#12 form that Mono reads), and installs the CA into the system's
# store, which ca-certificates-mono passes on to Mono. Needs root; does nothing when done before.
set -eu
cd "$(dirname "$0")"
OUT=out
STORE=/usr/local/share/ca-certificates/obvalix-relay-test.crt

# Mono has two stores: the legacy one (a DER file per certificate) and BTLS's (PEM and its text,
# named by subject hash), which is the one its TLS checks with here. cert-sync fills both.
LEGACY=/usr/share/.mono/certs/Trust
BTLS=/usr/share/.mono/new-certs/Trust
CN="ObvaLix relay test CA"
fingerprint() { openssl x509 -in "$OUT/ca.crt" -noout -fingerprint -sha1 | cut -d= -f2; }
mono_trusts() {
    grep -qs "Fingerprint=$(fingerprint)" "$BTLS"/* || return 1
    for f in "$LEGACY"/*; do cmp -s "$f" "$OUT/ca.der" && return 0; done
    return 1
}

mkdir -p "$OUT"
if [ ! -f "$OUT/localhost.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
        -subj "/CN=$CN" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$OUT/ca.key" -out "$OUT/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
        -keyout "$OUT/localhost.key" -out "$OUT/localhost.csr" 2>/dev/null
    # Mono checks a dialled IP address against the DNS names only, hence 127.0.0.1 as both.
    printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
        "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1" > "$OUT/localhost.ext"
    openssl x509 -req -in "$OUT/localhost.csr" -CA "$OUT/ca.crt" -CAkey "$OUT/ca.key" -CAcreateserial \
        -days 3650 -sha256 -extfile "$OUT/localhost.ext" -out "$OUT/localhost.crt" 2>/dev/null
    openssl pkcs12 -export -inkey "$OUT/localhost.key" -in "$OUT/localhost.crt" -certfile "$OUT/ca.crt" \
        -name localhost -passout pass:relay \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$OUT/localhost.pfx"
    openssl x509 -in "$OUT/ca.crt" -outform der -out "$OUT/ca.der"
fi

# A test CA made here before (out/ since removed) stays in Mono's stores under the same name, so
# that cert-sync skips the new one and Mono may take the old one for the chain: drop it.
FP=$(fingerprint)
for f in "$LEGACY"/*; do
    if grep -qa "$CN" "$f" && ! cmp -s "$f" "$OUT/ca.der"; then rm -f "$f"; fi
done
for f in "$BTLS"/*; do
    if grep -qs "Subject: CN=$CN" "$f" && ! grep -q "Fingerprint=$FP" "$f"; then rm -f "$f"; fi
done

cmp -s "$OUT/ca.crt" "$STORE" && mono_trusts && exit 0
cp "$OUT/ca.crt" "$STORE"
update-ca-certificates >/dev/null 2>&1 || { echo "make-cert.sh: update-ca-certificates failed (run as root)" >&2; exit 1; }
# The ca-certificates hook runs cert-sync; should it not have, run it here.
mono_trusts || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
mono_trusts || { echo "make-cert.sh: Mono does not trust the test CA" >&2; exit 1; }
echo "relay certificate: $(pwd)/$OUT/localhost.pfx (password relay); CA installed"
