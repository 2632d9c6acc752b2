#!/usr/bin/env bash
# Builds every project and runs the xunit tests under Mono (with a virtual display for the WinForms code).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelrevioSalon.slnx -nologo -v q
out=tests/bin/Debug/net48
xvfb-run -a mono "$out/runner/xunit.console.exe" "$out/Telrevio.Salon.Tests.dll" -parallel none
