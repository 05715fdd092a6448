#!/usr/bin/env bash
# Stops what serve/start.sh started.
run="$(cd "$(dirname "$0")" && pwd)/run"
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null
for name in web card sqlserver; do
    [ -f "$run/$name.pid" ] && pkill -P "$(cat "$run/$name.pid")" 2>/dev/null; [ -f "$run/$name.pid" ] && kill "$(cat "$run/$name.pid")" 2>/dev/null
done
exit 0
