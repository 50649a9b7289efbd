#!/bin/bash
# Starts the stand-ins in the network namespace "privitec": its own /24 (agent 10.77.0.1 on pv0,
# printers 10.77.0.20 and .21 on pv1, a veth pair), the two printers (snmpd), and the vendor servers
# (stubs/VendorServer, HTTPS on 127.0.0.1:443) under a test CA that only Mono's user store in the
# state folder trusts. Run stubs/run.sh COMMAND to run inside it, stubs/stop.sh to end it all.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${PRIVITEC_STATE:-/tmp/privitec-state}
"$here/stop.sh"
rm -rf "$state" && mkdir -p "$state/config"

ip netns add privitec
ip -n privitec link set lo up
ip -n privitec link add pv0 address 02:C0:FF:EE:00:01 type veth peer name pv1 address 02:C0:FF:EE:00:20
ip -n privitec addr add 10.77.0.1/24 dev pv0
ip -n privitec addr add 10.77.0.20/24 dev pv1
ip -n privitec addr add 10.77.0.21/24 dev pv1
ip -n privitec link set pv0 up
ip -n privitec link set pv1 up
# the default route only lets a UDP connect pick the agent address; nothing leaves the namespace
ip -n privitec route add default via 10.77.0.254 dev pv0

mkdir -p /etc/netns/privitec
printf '127.0.0.1 localhost agent-server.example manage.example diagnose-upload.example\n' > /etc/netns/privitec/hosts

for printer in a:10.77.0.20 b:10.77.0.21; do
    name=${printer%%:*}
    SNMP_PERSISTENT_DIR="$state/snmp-$name" ip netns exec privitec snmpd -C -c "$here/printers/printer-$name.conf" \
        -r -I -smux -Lf "$state/snmpd-$name.log" -p "$state/snmpd-$name.pid" "udp:${printer#*:}:161"
done

cd "$state"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=PRIVITEC test CA" -keyout ca.key -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=agent-server.example" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:agent-server.example,DNS:manage.example,DNS:diagnose-upload.example\n' > san.ext
openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile san.ext -out server.pem 2>/dev/null
XDG_CONFIG_HOME="$state/config" cert-sync --quiet --user ca.pem

dotnet build "$here/VendorServer" -o "$state/vendor-bin" --nologo -v q > "$state/vendor-build.log"
ip netns exec privitec dotnet "$state/vendor-bin/VendorServer.dll" "$here/VendorServer/data.json" "$state" > "$state/vendor.log" 2>&1 &
echo $! > "$state/vendor.pid"
for i in $(seq 50); do
    ip netns exec privitec bash -c 'echo > /dev/tcp/127.0.0.1/443' 2>/dev/null && exit 0
    sleep 0.2
done
echo "vendor servers did not start: see $state/vendor.log" >&2
exit 1
