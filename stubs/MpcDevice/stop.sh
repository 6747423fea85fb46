#!/bin/sh
# Stops the MPC stand-in started by start.sh on PORT (default 22), by its recorded PID.
state=$(cd "$(dirname "$0")/../.." && pwd)/.device
pid="$state/device-${1:-22}.pid"
[ -f "$pid" ] && kill "$(cat "$pid")" && rm -f "$pid"
