#!/usr/bin/env bash
# Starts the example app under fastcgi-mono-server4 behind nginx at http://127.0.0.1:${PORT:-8080}/
# and stops both when it ends (Ctrl+C).
cd "$(dirname "$0")"
source tools/prepare.sh
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9123}
app=$(pwd)/example

pg_recreate_database privobex_example
psql -X -q -v ON_ERROR_STOP=1 "postgresql://privobex:privobex@127.0.0.1:5432/privobex_example" -f example/schema.sql
dotnet build example/Privobex.Example.csproj -nologo -v q

tmp=$(mktemp -d)
chmod 755 "$tmp"  # nginx workers write request bodies below it
cat > "$tmp/nginx.conf" <<CONF
daemon off;
pid $tmp/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $tmp/body;
    fastcgi_temp_path $tmp/fastcgi;
    proxy_temp_path $tmp/proxy;
    uwsgi_temp_path $tmp/uwsgi;
    scgi_temp_path $tmp/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$PORT;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $app\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF

trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$tmp"' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:$FASTCGI_PORT &
nginx -c "$tmp/nginx.conf" &
echo "Example at http://127.0.0.1:$PORT/" >&2
wait -n
