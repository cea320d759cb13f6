#!/bin/bash
# Runs a command inside the stand-in network: a fresh network namespace where lo is up, a veth
# pair gives this PC 10.77.0.1/24 and the stand-in TVs' addresses 10.77.0.20-.29/32 sit on lo.
# Every other 10.77.0.x times out, and nothing reaches the real network. /sys is mounted anew
# so that the interfaces read as up. Needs root.
exec unshare -n -m bash -c '
mount -t sysfs sysfs /sys
ip link set lo up
ip link add veth0 type veth peer name veth1
ip addr add 10.77.0.1/24 dev veth0
ip link set veth0 up
ip link set veth1 up
for i in $(seq 20 29); do ip addr add 10.77.0.$i/32 dev lo; done
exec "$@"' net "$@"
