#!/bin/bash
# Builds the whole solution and runs every test under Mono (see README.md).
set -o pipefail
cd "$(dirname "$0")"
dotnet build Security.sln -c Release -nologo -v q || exit 1
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$(mktemp -d)"
runner="$(ls -d ${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)"
out="$(mktemp)"
xvfb-run -a mono "$runner" tests/bin/Release/net48/Security.Tests.dll -parallel none 2>&1 | tee "$out"
rc=$?
total=$(grep -oE 'Total: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
skipped=$(grep -oE 'Skipped: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
if [ -z "$total" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
