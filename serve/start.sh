#!/usr/bin/env bash
# Serves the patient card sites on 127.0.0.1 with their stand-ins, from a built checkout
# (dotnet build Gardetix.slnx): the SQL Server stand-in on 14330 with a new database from the
# site's schema and seed, fastcgi-mono-server4 for each site, and nginx: the Web site on
# WEB_PORT (8080), the Card site on CARD_PORT (8081). serve/stop.sh stops them.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/serve/run"
WEB_PORT=${WEB_PORT:-8080}
CARD_PORT=${CARD_PORT:-8081}
"$root/serve/stop.sh" 2>/dev/null || true
rm -rf "$run"
mkdir -p "$run"
cd "$run"
mono "$root/stubs/SqlServer/bin/Debug/net48/SqlServer.StandIn.exe" 14330 "$run/his.db" \
    "$root/src/Web/App_Data/schema.sql" "$root/src/Web/App_Data/seed.sql" > "$run/sqlserver.log" 2>&1 &
echo $! > "$run/sqlserver.pid"
fastcgi-mono-server4 /applications=/:"$root/src/Web/" /socket=tcp:127.0.0.1:9001 > "$run/web.log" 2>&1 &
echo $! > "$run/web.pid"
fastcgi-mono-server4 /applications=/:"$root/src/Card/" /socket=tcp:127.0.0.1:9002 > "$run/card.log" 2>&1 &
echo $! > "$run/card.pid"
sed -e "s|ROOT|$root|g" -e "s|RUN|$run|g" -e "s|WEB_PORT|$WEB_PORT|" -e "s|CARD_PORT|$CARD_PORT|" \
    -e "s|WORKERS|$(id -un) $(id -gn)|" "$root/serve/nginx.conf" > "$run/nginx.conf"
nginx -c "$run/nginx.conf"
for url in "http://127.0.0.1:$WEB_PORT/SignIn.ashx" "http://127.0.0.1:$CARD_PORT/Default.aspx"; do
    for i in $(seq 1 120); do
        if curl -sf -o /dev/null "$url"; then break; fi
        sleep 1
    done
    curl -sf -o /dev/null "$url" || { echo "not serving: $url" >&2; exit 1; }
done
echo "Web site: http://127.0.0.1:$WEB_PORT/CARD/Card_Add.aspx  Card site: http://127.0.0.1:$CARD_PORT/Default.aspx"
