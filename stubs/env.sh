#!/bin/bash
# Runs a command as the tool runs on this machine: builds the serial preload
# (serialpreload.c) and runs the command with it under Xvfb. Usage: stubs/env.sh COMMAND...
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
gcc -shared -fPIC -o "$stubs/serialpreload.so" "$stubs/serialpreload.c" -ldl
exec xvfb-run -a env LD_PRELOAD="$stubs/serialpreload.so" "$@"
