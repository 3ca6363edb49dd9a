#!/bin/bash
# The README's start command: builds the script, starts the userInterface module stand-in on
# /dev/ttyUSB0, runs Testing_UserInterface.exe against it and exits with the script's exit code.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/Testing_UserInterface_Script/Testing_UserInterface.csproj" -nologo -v q
python3 "$root/stubs/userinterface_module.py" &
stand_in=$!
trap 'kill $stand_in 2>/dev/null; wait $stand_in' EXIT
for i in $(seq 100); do [ -e /dev/ttyUSB0 ] && break; sleep 0.1; done
code=0
cd "$root/Testing_UserInterface_Script/bin/Debug/net48"
bash "$root/stubs/env.sh" mono Testing_UserInterface.exe || code=$?
exit $code
