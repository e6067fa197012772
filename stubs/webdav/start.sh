#!/bin/sh
# Starts the WebDAV stand-in (nginx with nginx.conf beside this script) on 127.0.0.1, serving ROOTDIR.
#   start.sh ROOTDIR    port: $ZENDENO_WEBDAV_PORT or 8790; work folder: $ZENDENO_WEBDAV_WORK or
#   /tmp/zendeno-webdav (config, htpasswd, logs, nginx.pid). Login: zendeno / backup-test.
# Already running with the same settings: does nothing. Stop: kill "$(cat WORK/nginx.pid)".
set -e
[ -n "$1" ] || { echo "usage: $0 ROOTDIR" >&2; exit 2; }
mkdir -p "$1"
root=$(cd "$1" && pwd)
port=${ZENDENO_WEBDAV_PORT:-8790}
work=${ZENDENO_WEBDAV_WORK:-/tmp/zendeno-webdav}
mkdir -p "$work"
sed -e "s|@WORK@|$work|g" -e "s|@ROOT@|$root|g" -e "s|@PORT@|$port|g" -e "s|@USER@|$(id -un) $(id -gn)|" \
    "$(dirname "$0")/nginx.conf" > "$work/nginx.conf.new"
pid=$(cat "$work/nginx.pid" 2>/dev/null || true)
if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
    if cmp -s "$work/nginx.conf.new" "$work/nginx.conf"; then echo "webdav already running: http://127.0.0.1:$port/ -> $root"; exit 0; fi
    kill "$pid"; while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
fi
mv "$work/nginx.conf.new" "$work/nginx.conf"
printf 'zendeno:%s\n' "$(openssl passwd -apr1 backup-test)" > "$work/htpasswd"
nginx -p "$work" -c "$work/nginx.conf" -e "$work/error.log"
echo "webdav: http://127.0.0.1:$port/ -> $root (user zendeno, password backup-test)"
