#!/usr/bin/env bash
# Hosts the web app as the server's web server does, on port 8090: nginx on 127.0.0.1:8090
# hands each request to fastcgi-mono-server4, which runs TivoPublisher (build it first).
# The file listings come from the running service.
set -eu
cd "$(dirname "$0")"
run="$PWD/run/nginx"
mkdir -p "$run"
cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log $run/access.log;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:8090;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9091;
        }
    }
}
EOF
export MONO_IOMAP=all
fastcgi-mono-server4 /socket=tcp:127.0.0.1:9091 /applications=/:"$PWD/TivoPublisher" &
trap 'kill $!' EXIT
nginx -c "$run/nginx.conf" -g 'daemon off;'
