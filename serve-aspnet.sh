#!/usr/bin/env bash
# Serves ASP.NET sites through nginx and fastcgi-mono-server4 on 127.0.0.1, each site's bin
# filled with the part's build output. Two nginx servers front them: PORT passes the client's
# own address, REMOTE_PORT hands ASP.NET the address 192.0.2.10 as a remote client's.
# Usage: serve-aspnet.sh WORKDIR PORT REMOTE_PORT BIN_DIR VPATH:SITE_DIR [VPATH:SITE_DIR ...]
# Stop: kill $(cat WORKDIR/*.pid)
set -euo pipefail
work=$(mkdir -p "$1" && cd "$1" && pwd); port=$2; remote_port=$3; bin=$4; shift 4
fastcgi_port=$((port + 1000))
applications=""
for app in "$@"; do
  site=$(cd "${app#*:}" && pwd)
  mkdir -p "$site/bin" && cp "$bin"/*.dll "$site/bin/"
  applications="$applications${applications:+,}${app%%:*}:$site"
done
mkdir -p "$work/nginx"
server() {
  echo "server { listen 127.0.0.1:$1; location / { root /var/empty; fastcgi_pass 127.0.0.1:$fastcgi_port;
    include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; $2 } }"
}
cat > "$work/nginx/nginx.conf" <<CONF
pid $work/nginx.pid;
error_log $work/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $work/nginx; fastcgi_temp_path $work/nginx; proxy_temp_path $work/nginx;
  uwsgi_temp_path $work/nginx; scgi_temp_path $work/nginx;
  $(server "$port" "")
  $(server "$remote_port" "fastcgi_param REMOTE_ADDR 192.0.2.10;")
}
CONF
fastcgi-mono-server4 /applications="$applications" /socket=tcp:127.0.0.1:$fastcgi_port > "$work/fastcgi.log" 2>&1 &
echo $! > "$work/fastcgi.pid"
nginx -c "$work/nginx/nginx.conf"
echo "serving http://127.0.0.1:$port/ (remote client: http://127.0.0.1:$remote_port/); stop: kill \$(cat $work/*.pid)"
