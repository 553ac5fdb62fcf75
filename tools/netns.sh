#!/bin/sh
# Runs a command in a private network namespace: loopback up, and a veth pair thc0/thc1 with
# 192.0.2.1/24 on thc0. A broadcast sent there reaches only listeners on this machine.
# Usage: tools/netns.sh COMMAND [ARG...]  (as root; build first, no registry is reachable inside)
exec unshare -n sh -c '
ip link set lo up &&
ip link add thc0 type veth peer name thc1 &&
ip link set thc0 up && ip link set thc1 up &&
ip addr add 192.0.2.1/24 dev thc0 &&
exec "$@"' sh "$@"
