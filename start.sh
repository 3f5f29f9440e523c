#!/usr/bin/env bash
# Starts the back end on http://127.0.0.1:${1:-8080}: the SQLite database (created from the schema
# when missing), the geocoder stand-in, fastcgi-mono-server4 and nginx. Ctrl-C stops them all.
set -euo pipefail
port=${1:-8080}
root=$(cd "$(dirname "$0")" && pwd)
web=$root/BriveVex
run=$(mktemp -d)

[ -f "$web/bin/BriveVex.dll" ] || dotnet build "$web/BriveVex.csproj"
[ -f "$web/App_Data/BRASALIX.db" ] || sqlite3 "$web/App_Data/BRASALIX.db" < "$web/App_Data/BRASALIX.sql"
mkdir -p "$web/App_Data/mail"
[ -d "$root/stubs/geocoder/node_modules" ] || (cd "$root/stubs/geocoder" && npm install --no-audit --no-fund)

trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM

node "$root/stubs/geocoder/server.js" 5081 &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:$((port + 1001)) /printlog=false &
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$port;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$((port + 1001));
    }
    root $web;
  }
}
CONF
nginx -c "$run/nginx.conf" -p "$run" &
echo "Serving on http://127.0.0.1:$port (Ctrl-C stops)"
wait
