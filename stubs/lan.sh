#!/usr/bin/env bash
# Stand-in for a LAN on this machine: two network namespaces joined by a veth pair, mdns-scan for the
# scanner and mdns-dev for the devices, so that no mDNS leaves by the machine's own interfaces.
# Makes them if they are not there yet, then builds the scanner and the device stand-in, starts the
# stand-in in mdns-dev announcing the instances given as arguments (see Program.cs beside this
# file), clears this terminal, runs the scanner there in mdns-scan, and stops the stand-in when it quits.
cd "$(dirname "$0")/.." || exit
if ! ip netns list | grep -qw mdns-scan; then
    ip netns add mdns-scan && ip netns add mdns-dev || exit
    ip link add veth-scan netns mdns-scan type veth peer name veth-dev netns mdns-dev
    ip -n mdns-scan addr add 10.77.0.1/24 dev veth-scan
    ip -n mdns-dev addr add 10.77.0.2/24 dev veth-dev
    ip -n mdns-scan link set veth-scan up
    ip -n mdns-dev link set veth-dev up
fi
for project in src stubs; do
    out=$(dotnet build -v q $project) || { echo "$out"; exit 1; }
done
coproc DEVICES { exec ip netns exec mdns-dev dotnet stubs/bin/Debug/net10.0/DeviceStandIn.dll "$@"; }
trap 'kill $DEVICES_PID' EXIT
read -r <&"${DEVICES[0]}"
clear
ip netns exec mdns-scan dotnet src/bin/Debug/net10.0/MdnsScanner.dll
