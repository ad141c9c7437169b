#!/usr/bin/env bash
# Two network namespaces, allalin-a and allalin-b, joined by one veth pair with private addresses
# (10.47.27.1 and 10.47.27.2) that exist only inside them, for the tests that run two Allalin
# instances side by side: each has its own port 47827, and mDNS reaches the other and nothing else.
# allalin-a also runs its own moto_server on its 127.0.0.1:5000 with the bucket allalin-shared, the
# storage of the Connection its instance shares.
set -euo pipefail
if ! ip netns list | grep -qw allalin-a; then
  ip netns add allalin-a
  ip netns add allalin-b
  ip link add allalin-va type veth peer name allalin-vb
  ip link set allalin-va netns allalin-a
  ip link set allalin-vb netns allalin-b
  ip -n allalin-a addr add 10.47.27.1/24 dev allalin-va
  ip -n allalin-b addr add 10.47.27.2/24 dev allalin-vb
  for side in a b; do
    ip -n allalin-$side link set lo up
    ip -n allalin-$side link set allalin-v$side up multicast on
  done
fi
if ! ip netns exec allalin-a curl -s -o /dev/null http://127.0.0.1:5000/; then
  nohup ip netns exec allalin-a moto_server -H 127.0.0.1 -p 5000 >/tmp/allalin-netns-moto.log 2>&1 &
fi
for _ in $(seq 100); do
  if ip netns exec allalin-a curl -s -o /dev/null http://127.0.0.1:5000/; then
    ip netns exec allalin-a curl -s -o /dev/null -X PUT http://127.0.0.1:5000/allalin-shared
    exit 0
  fi
  sleep 0.2
done
echo "the namespaces' storage did not answer" >&2
exit 1
