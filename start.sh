#!/usr/bin/env bash
# Builds the portal, then starts the SQL Server stand-in (port 14330, as web/UFMOMCF/.../MOMIntegrationPortal.xml says),
# mono-fastcgi-server4 and nginx; the service answers at http://127.0.0.1:8080/MOMIntegrationPortal.asmx.
# Ctrl-C (or any end of this script) stops the three processes that it started, by PID.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
run="$root/.run"
mkdir -p "$run/nginx"
dotnet build "$root/MOMIntegrationPortal.slnx" -v q -nologo

pids=()
stop() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; done; }
trap stop EXIT
trap 'exit 0' INT TERM

dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" 14330 "$run/QUABETIA.db" "$root/db/QUABETIA.sql" &
pids+=($!)
fastcgi-mono-server4 --applications=/:"$root/web" --socket=tcp:127.0.0.1:9000 &
pids+=($!)
cat > "$run/nginx/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx/body; fastcgi_temp_path $run/nginx/fastcgi;
  proxy_temp_path $run/nginx/proxy; uwsgi_temp_path $run/nginx/uwsgi; scgi_temp_path $run/nginx/scgi;
  server { listen 127.0.0.1:8080; root $root/web;
    location / {
      fastcgi_split_path_info ^(.+\.asmx)(/.*)\$;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO \$fastcgi_path_info;
      fastcgi_request_buffering off; fastcgi_max_temp_file_size 0;
      fastcgi_pass 127.0.0.1:9000; } }
}
CONF
nginx -p "$run/nginx" -c "$run/nginx/nginx.conf" &
pids+=($!)
echo "MOMIntegrationPortal: http://127.0.0.1:8080/MOMIntegrationPortal.asmx (Ctrl-C stops it)"
wait -n "${pids[@]}"
