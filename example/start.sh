#!/bin/sh
# Starts the example on http://127.0.0.1:8085/Default.aspx: Mono's ASP.NET on FastCGI port 9085 behind nginx.
cd "$(dirname "$0")" && mkdir -p logs || exit 1
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9085 &
trap 'kill $!' EXIT INT TERM
nginx -p "$PWD/" -c nginx.conf -e logs/error.log -g 'daemon off;'
