#!/usr/bin/env bash
# Builds every project and runs the xunit tests under Mono (with a virtual display for the WinForms code).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelrevioSalon.slnx -nologo -v q
out=tests/bin/Debug/net48
log=$(mktemp)
# A random first display number keeps clear of a display left behind by an earlier run.
setsid xvfb-run -a -n $((100 + RANDOM % 800)) mono "$out/runner/xunit.console.exe" "$out/Telrevio.Salon.Tests.dll" -parallel none "$@" >"$log" 2>&1 &
runner=$!
tail -n +1 -f --pid=$runner "$log" &
# Mono can hang for good unloading the tests' AppDomain after every result is in (its timer
# thread swallows the unload's abort when it lands mid-sort). A minute after "Finished:" the
# runner is stopped, and the run is judged from the results it printed. A run that has not
# finished after 15 minutes hangs in a test, and fails.
after=0
total=0
while kill -0 $runner 2>/dev/null && [ $after -lt 60 ] && [ $total -lt 900 ]; do
  if grep -q '^  Finished:' "$log"; then after=$((after + 1)); fi
  total=$((total + 1))
  sleep 1
done
if kill -0 $runner 2>/dev/null; then
  # SIGQUIT makes Mono print every thread's stack to the log first.
  pkill -QUIT -g $runner -x mono || true
  sleep 2
  kill -- -$runner 2>/dev/null || true
  sleep 1
  echo "test.sh: the runner did not exit; stopped it."
  grep -q '^  Finished:' "$log" && ! grep -q -E '\[FAIL\]|\[FATAL|Cleanup Failure' "$log"
else
  wait $runner
fi
