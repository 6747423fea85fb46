#!/bin/sh
# Starts the MPC stand-in inside the network namespace "ixvalor" (made here: lo up, multicast route
# on lo), building its root folder in .device/root when missing. Run as root, after `dotnet build`.
# Usage: start.sh [PORT [PASSWORD]]   Port 22 also advertises the device over mDNS in the namespace.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=$(cd "$here/../.." && pwd)/.device
port=${1:-22}
password=${2:-}
ip netns list | grep -qw ixvalor || ip netns add ixvalor
ip -n ixvalor link set lo up
ip -n ixvalor route replace 224.0.0.0/4 dev lo
mkdir -p "$state"
[ -d "$state/root" ] || sh "$here/build-root.sh" "$state/root"
advertise=
[ "$port" != 22 ] || advertise=--advertise
ip netns exec ixvalor dotnet "$here/bin/Debug/net10.0/MpcDevice.dll" --root "$state/root" --port "$port" \
  --password "$password" $advertise > "$state/device-$port.log" 2>&1 &
echo $! > "$state/device-$port.pid"
for attempt in $(seq 100); do
  ip netns exec ixvalor bash -c "echo > /dev/tcp/127.0.0.1/$port" 2>/dev/null && exit 0
  sleep 0.2
done
echo "MPC stand-in did not start:" >&2
cat "$state/device-$port.log" >&2
exit 1
