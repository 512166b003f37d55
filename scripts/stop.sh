#!/usr/bin/env bash
# Stops what start.sh started for INET_PORT (8080).
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run/${INET_PORT:-8080}
for f in "$run"/*.pid; do
  [ -f "$f" ] || continue
  kill "$(cat "$f")" 2>/dev/null
  rm -f "$f"
done
exit 0
