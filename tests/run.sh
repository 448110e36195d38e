#!/usr/bin/env bash
# Builds the tests, prepares their network namespace and test certificates, and runs every test
# inside that namespace, so that no packet leaves this machine. Needs root. Extra arguments go to
# `dotnet test` (e.g. --filter). Safe to run again: each step reuses what is already there.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
ns=${ELDELIN_TEST_NS:-eldelin-test}
names=(ws.audioscrobbler.com api.imgur.com imgur-apiv3.p.rapidapi.com graph.facebook.com bits.vendor.example)

# 1. Build outside the namespace: restore needs the package registries.
dotnet build tests

# 2. The namespace: lo, and a veth pair with both ends inside it (the project's own test hosts).
ip netns list | awk '{print $1}' | grep -qx "$ns" || ip netns add "$ns"
ip -n "$ns" link show eldelin0 >/dev/null 2>&1 || ip -n "$ns" link add eldelin0 type veth peer name eldelin1
ip -n "$ns" link set lo up
ip -n "$ns" addr replace 10.77.0.1/24 dev eldelin0
ip -n "$ns" addr replace 10.77.0.2/24 dev eldelin1
ip -n "$ns" link set eldelin0 up
ip -n "$ns" link set eldelin1 up
ip -n "$ns" route replace 224.0.0.0/4 dev eldelin0
# The ends take packets from each other although both addresses are local: they answer each
# other's neighbour (ARP) requests.
ip netns exec "$ns" sysctl -qw net.ipv4.conf.all.accept_local=1

# 3. Inside the namespace the outside services' names point at this machine; other lookups go to
# loopback too.
mkdir -p "/etc/netns/$ns"
{
    echo "127.0.0.1 localhost"
    echo "::1 localhost ip6-localhost ip6-loopback"
    echo "127.0.0.1 ${names[*]}"
} > "/etc/netns/$ns/hosts"
echo "nameserver 127.0.0.1" > "/etc/netns/$ns/resolv.conf"

# 4. A throw-away test CA and a server certificate for those names (kept while valid).
certs=$root/tests/.certs
if ! [ -f "$certs/ca.pem" ] || ! [ -f "$certs/server.key" ] \
    || ! openssl x509 -checkend 86400 -noout -in "$certs/server.pem" >/dev/null 2>&1; then
    rm -rf "$certs"
    mkdir -p "$certs"
    san="DNS:localhost,IP:127.0.0.1"
    for n in "${names[@]}"; do san="$san,DNS:$n"; done
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Eldelin test CA" \
        -keyout "$certs/ca.key" -out "$certs/ca.pem" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=Eldelin test server" \
        -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > "$certs/server.ext"
    openssl x509 -req -days 825 -in "$certs/server.csr" -CA "$certs/ca.pem" -CAkey "$certs/ca.key" \
        -CAcreateserial -extfile "$certs/server.ext" -out "$certs/server.pem" 2>/dev/null
fi

# 5. Run the tests inside the namespace, with the test CA as the trusted roots' file.
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
data=$tmp/data
log=$tmp/test.log
mkdir "$data"
status=0
ip netns exec "$ns" env SSL_CERT_FILE="$certs/ca.pem" ELDELIN_TEST_CERT_DIR="$certs" XDG_DATA_HOME="$data" \
    DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 \
    dotnet test tests --no-build "$@" 2>&1 | tee "$log" || status=$?

# One plain closing line with the totals of every test assembly.
awk '/^(Passed|Failed)!/ {
        for (i = 1; i <= NF; i++) {
            if ($i == "Passed:") p += $(i + 1); if ($i == "Failed:") f += $(i + 1); if ($i == "Skipped:") s += $(i + 1)
        }
        found = 1
    }
    END { if (found) printf "%d passed, %d failed, %d skipped\n", p, f, s }' "$log"
exit "$status"
