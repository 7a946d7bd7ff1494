#!/usr/bin/env bash
# Serves an ASP.NET site folder with nginx + fastcgi-mono-server4 (Debian's xsp4 does not start on Mono 6.8).
#   scripts/serve-site.sh start <site-dir> <port>   builds the folder's *.csproj (if any), then serves the folder
#                                                   on http://127.0.0.1:<port>/ in the background
#   scripts/serve-site.sh stop <port>
# fastcgi-mono-server4 listens on <port>+1000; its TMPDIR and nginx's config, pid, temp files and logs are in
# /tmp/mivilin-site-<port>/ (fastcgi.log and error.log there say why a site does not answer).
set -euo pipefail

stop() {
	local dir=/tmp/mivilin-site-$1 name pid
	for name in nginx fastcgi; do
		[ -f "$dir/$name.pid" ] || continue
		pid=$(cat "$dir/$name.pid")
		kill -- "-$pid" 2>/dev/null || kill "$pid" 2>/dev/null || true
		for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
		rm -f "$dir/$name.pid"
	done
}

case "${1:-}" in
start)
	[ $# -eq 3 ] || { echo "usage: $0 start <site-dir> <port>" >&2; exit 2; }
	site=$(cd "$2" && pwd); port=$3; fcgi=$((port + 1000)); dir=/tmp/mivilin-site-$port
	stop "$port"
	for proj in "$site"/*.csproj; do
		[ -e "$proj" ] && dotnet build -nologo -v q "$proj"
	done
	mkdir -p "$dir/tmp"
	cat > "$dir/nginx.conf" <<EOF
daemon off;
pid $dir/nginx.pid;
error_log $dir/error.log;
events { worker_connections 64; }
http {
	access_log $dir/access.log;
	client_body_temp_path $dir/tmp/body;
	proxy_temp_path $dir/tmp/proxy;
	fastcgi_temp_path $dir/tmp/fastcgi;
	uwsgi_temp_path $dir/tmp/uwsgi;
	scgi_temp_path $dir/tmp/scgi;
	server {
		listen 127.0.0.1:$port;
		root $site;
		location / {
			index Default.aspx;
			fastcgi_index Default.aspx;
			fastcgi_pass 127.0.0.1:$fcgi;
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
		}
	}
}
EOF
	TMPDIR=$dir/tmp setsid fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:$fcgi \
		> "$dir/fastcgi.log" 2>&1 < /dev/null &
	echo $! > "$dir/fastcgi.pid"
	setsid nginx -e "$dir/error.log" -c "$dir/nginx.conf" > "$dir/nginx.log" 2>&1 < /dev/null &
	for _ in $(seq 120); do
		code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/" || true)
		case "$code" in 000|502|503|504) sleep 0.5 ;; *) echo "serving $site on http://127.0.0.1:$port/"; exit 0 ;; esac
	done
	echo "the site on port $port does not answer; see $dir/fastcgi.log and $dir/error.log" >&2
	stop "$port"
	exit 1
	;;
stop)
	[ $# -eq 2 ] || { echo "usage: $0 stop <port>" >&2; exit 2; }
	stop "$2"
	;;
*)
	echo "usage: $0 start <site-dir> <port> | stop <port>" >&2
	exit 2
	;;
esac
