#!/bin/sh
# Builds outside the network namespace, starts a fresh MPC stand-in (port 22 without a password,
# port 2222 with one), runs every test inside the namespace, stops the stand-in and returns the
# tests' status. Run as root from anywhere.
set -u
cd "$(dirname "$0")/.."
dotnet build IXVALOR.slnx || exit 1
rm -rf .device/root
sh stubs/MpcDevice/start.sh 22 && sh stubs/MpcDevice/start.sh 2222 mpc-password || exit 1
ip netns exec ixvalor dotnet test IXVALOR.slnx --no-build -m:1
status=$?
sh stubs/MpcDevice/stop.sh 22
sh stubs/MpcDevice/stop.sh 2222
exit $status
