#!/bin/bash
# Builds both programs, then runs all tests: BravaRo's own UI check (--ui-smoke) and its Tests
# (--test), whose last line reads "N passed, N failed". Needs the stand-ins (see README.md).
set -eu
cd "$(dirname "$0")"
dotnet build CalbevanSetup/CalbevanSetup.csproj -nologo -v q
exe=BravaRo/bin/Debug/net48/BravaRo.exe
smoke="$(mktemp -d)/smoke.txt"
xvfb-run -a mono "$exe" --ui-smoke "$smoke" || { cat "$smoke"; exit 1; }
cat "$smoke"; echo
xvfb-run -a mono "$exe" --test
