#!/usr/bin/env bash
# Builds every project and runs the xunit tests under Mono (with a virtual display for the WinForms code).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelrevioSalon.slnx -nologo -v q
out=tests/bin/Debug/net48
# A random first display number keeps clear of a display left behind by an earlier run.
xvfb-run -a -n $((100 + RANDOM % 800)) mono "$out/runner/xunit.console.exe" "$out/Telrevio.Salon.Tests.dll" -parallel none
