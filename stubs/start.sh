#!/usr/bin/env bash
# Starts the stand-ins: maps the code's host names to this machine in /etc/hosts, serves the web
# site's images (stubs/www) on 127.0.0.1:80 and starts the SQL Server stand-in on 127.0.0.1:1433
# with the AlphaII schema and the scripts given as arguments. Writes their pids to stubs/.pids.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
for host in dbserver.example www.archives.example; do
    grep -qE "^127\.0\.0\.1\s.*\b$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
python3 -m http.server 80 --bind 127.0.0.1 --directory "$here/www" > /tmp/stub-www.log 2>&1 &
echo $! > "$here/.pids"
dotnet "$here/SqlServer/bin/Release/net10.0/SqlServer.dll" "$here/../db/AlphaII.sql" "$@" > /tmp/stub-sqlserver.log 2>&1 &
echo $! >> "$here/.pids"
for i in $(seq 1 50); do
    if grep -q listening /tmp/stub-sqlserver.log && (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null; then exit 0; fi
    sleep 0.2
done
echo "stand-ins did not start:" >&2; cat /tmp/stub-sqlserver.log /tmp/stub-www.log >&2
kill $(cat "$here/.pids") 2>/dev/null; rm -f "$here/.pids"; exit 1
