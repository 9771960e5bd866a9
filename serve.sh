#!/usr/bin/env bash
# Serves the built web service: nginx on 127.0.0.1:PORT passes every request to
# fastcgi-mono-server4, which hosts the site folder as the application /Cryptos.
# Usage: ./serve.sh [PORT [SITE]]   (defaults: 7068 and CryptosNS, the build's own folder)
# A SITE other than CryptosNS gets Cryptos.asmx and bin/Cryptos.dll copied into it.
# "Cryptos Accounts.xml" is read from SITE. Runs until it is stopped (Ctrl+C or SIGTERM).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-7068}
site=${2:-$here/CryptosNS}
site=$(mkdir -p "$site" && cd "$site" && pwd)
[ -f "$here/CryptosNS/bin/Cryptos.dll" ] || { echo "Build first: dotnet build" >&2; exit 1; }
if [ "$site" != "$here/CryptosNS" ]; then
	mkdir -p "$site/bin"
	cp "$here/CryptosNS/Cryptos.asmx" "$site/"
	cp "$here/CryptosNS/bin/Cryptos.dll" "$site/bin/"
fi

run=$(mktemp -d "${TMPDIR:-/tmp}/cryptos-$port.XXXXXX")
cat > "$run/nginx.conf" <<CONF
user $(id -un) $(id -gn);
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
	access_log off;
	client_max_body_size 0;
	client_body_temp_path $run/client_body;
	fastcgi_temp_path $run/fastcgi;
	proxy_temp_path $run/proxy;
	uwsgi_temp_path $run/uwsgi;
	scgi_temp_path $run/scgi;
	fastcgi_read_timeout 1d;
	server {
		listen 127.0.0.1:$port;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass unix:$run/fastcgi.sock;
		}
	}
}
CONF

cleanup() {
	trap - EXIT INT TERM
	kill $(jobs -p) 2>/dev/null || true
	wait 2>/dev/null || true
	rm -rf "$run"
}
trap cleanup EXIT INT TERM

# MONO_IOMAP=all lets the service's "\Cryptos Accounts.xml" resolve inside the site folder.
MONO_IOMAP=all fastcgi-mono-server4 /applications=/Cryptos:"$site"/ /socket=unix:"$run/fastcgi.sock" &
nginx -e "$run/error.log" -p "$run" -c "$run/nginx.conf" -g 'daemon off;' &
echo "Serving http://localhost:$port/Cryptos/Cryptos.asmx from $site"
wait -n
