#!/usr/bin/env bash
# offline.sh COMMAND...: runs COMMAND in a private network namespace (loopback only) where Belratia's
# cloud (www.belratia-iot.com) and push host (ws-CLUSTER.pusher.com) resolve to 127.0.0.1 and the
# built stand-in (BelratiaCloud.dll) serves them on 127.0.0.1:443 under a throwaway CA.
# Needs root, unshare, mount, ip and openssl. Does not build: run `dotnet build stubs/BelratiaCloud` first.
# COMMAND gets SSL_CERT_FILE (the CA, trusted by .NET and python), CURL_CA_BUNDLE and BELRATIA_CA (the same path),
# BELRATIA_LOG (the stand-in's output), and BELRATIA_CERT and BELRATIA_KEY (the server's certificate, which also
# names ws-test.pusher.com at 127.0.0.2, for tests that serve their own push service). Exits with COMMAND's status.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

if [ -z "${_BELRATIA_INNER:-}" ]; then
    [ $# -gt 0 ] || { echo "usage: $0 COMMAND..." >&2; exit 2; }
    dll=$(ls "$here"/bin/*/net10.0/BelratiaCloud.dll 2>/dev/null | head -n 1 || true)
    [ -n "$dll" ] || { echo "offline.sh: BelratiaCloud is not built; run: dotnet build $here" >&2; exit 2; }
    cluster=$(sed -n 's/.*"cluster": *"\([^"]*\)".*/\1/p' "$here/accounts.json")
    tmp=$(mktemp -d)
    trap 'rm -rf "$tmp"' EXIT
    cat > "$tmp/openssl.cnf" <<EOF
[req]
distinguished_name = dn
[dn]
[ca]
basicConstraints = critical, CA:TRUE
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[server]
basicConstraints = CA:FALSE
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:www.belratia-iot.com, DNS:ws-$cluster.pusher.com, DNS:ws-test.pusher.com, DNS:localhost, IP:127.0.0.1
EOF
    {
        openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=BelratiaCloud test CA" \
            -config "$tmp/openssl.cnf" -extensions ca -keyout "$tmp/ca.key" -out "$tmp/ca.crt"
        openssl req -new -newkey rsa:2048 -nodes -subj "/CN=www.belratia-iot.com" \
            -config "$tmp/openssl.cnf" -keyout "$tmp/server.key" -out "$tmp/server.csr"
        openssl x509 -req -days 2 -in "$tmp/server.csr" -CA "$tmp/ca.crt" -CAkey "$tmp/ca.key" -CAcreateserial \
            -extfile "$tmp/openssl.cnf" -extensions server -out "$tmp/server.crt"
    } >"$tmp/openssl.log" 2>&1 || { cat "$tmp/openssl.log" >&2; exit 1; }
    status=0
    _BELRATIA_INNER="$tmp" _BELRATIA_DLL="$dll" _BELRATIA_HOSTS="www.belratia-iot.com ws-$cluster.pusher.com" \
        unshare --net --mount bash "$here/offline.sh" "$@" || status=$?
    exit $status
fi

# Inner part, inside the new network and mount namespaces.
tmp=$_BELRATIA_INNER
ip link set lo up
{ grep -i 'localhost' /etc/hosts || echo "127.0.0.1 localhost"; echo "127.0.0.1 $_BELRATIA_HOSTS"; echo "127.0.0.2 ws-test.pusher.com"; } > "$tmp/hosts"
mount --bind "$tmp/hosts" /etc/hosts

export SSL_CERT_FILE="$tmp/ca.crt" CURL_CA_BUNDLE="$tmp/ca.crt" BELRATIA_CA="$tmp/ca.crt" BELRATIA_LOG="$tmp/cloud.log"
export BELRATIA_CERT="$tmp/server.crt" BELRATIA_KEY="$tmp/server.key"
dotnet "$_BELRATIA_DLL" >"$BELRATIA_LOG" 2>&1 </dev/null &
cloud=$!
trap 'kill $cloud 2>/dev/null; wait $cloud 2>/dev/null || true' EXIT
for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break
    kill -0 $cloud 2>/dev/null || { echo "offline.sh: the stand-in stopped:" >&2; cat "$BELRATIA_LOG" >&2; exit 1; }
    sleep 0.5
done
(exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null || { echo "offline.sh: the stand-in does not answer:" >&2; cat "$BELRATIA_LOG" >&2; exit 1; }

unset _BELRATIA_INNER _BELRATIA_DLL _BELRATIA_HOSTS
status=0
"$@" || status=$?
exit $status
