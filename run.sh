#!/usr/bin/env bash
# Builds ZendeNo with its stand-ins, starts the services its jobs reach on this machine (CUPS with
# a PDF queue, nginx's WebDAV, a trusted certificate for the mail stand-in), then either runs every
# test or starts the booth:
#   ./run.sh test    build, then the xunit tests under Mono and Xvfb (HOME is a temporary folder)
#   ./run.sh start   build, start the loopback stand-ins (stubs/), then the booth under Xvfb
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
work=${ZENDENO_WORK:-/tmp/zendeno-run}
mkdir -p "$work"
nuget=${NUGET_PACKAGES:-$HOME/.nuget/packages}

services() {
    # CUPS with a cups-pdf queue named PDF as the default printer.
    pgrep -x cupsd >/dev/null || cupsd
    for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
    lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
    lpadmin -d PDF
    # The venue's WebDAV share for backups.
    export ZENDENO_WEBDAV_ROOT=$work/webdav
    sh stubs/webdav/start.sh "$ZENDENO_WEBDAV_ROOT"
    # The venue's mail server offers STARTTLS with a certificate for 127.0.0.1 that this machine trusts.
    export ZENDENO_SMTP_CERT=$work/smtp.pfx
    if [ ! -f "$ZENDENO_SMTP_CERT" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -keyout "$work/smtp.key" -out "$work/smtp.crt" -days 3650 \
            -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 2>/dev/null
        openssl pkcs12 -export -legacy -inkey "$work/smtp.key" -in "$work/smtp.crt" -out "$ZENDENO_SMTP_CERT" -passout pass:
    fi
    trust=/usr/local/share/ca-certificates/zendeno-smtp.crt
    cmp -s "$work/smtp.crt" "$trust" || { cp "$work/smtp.crt" "$trust"; update-ca-certificates >/dev/null; }
    # Mono's hook there drops a replaced certificate from Mono's store together with the new one of the
    # same subject; a second pass of its cert-sync puts the trusted one back.
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
}

case "${1:-}" in
test)
    dotnet build tests/ZendeNo.Tests -nologo -v q
    services
    out=tests/ZendeNo.Tests/bin/Debug/net48
    rc=0
    HOME=$(mktemp -d) ZENDENO_HEADLESS=1 xvfb-run -a -s "-screen 0 1280x800x24" \
        mono "$nuget/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$out/ZendeNo.Tests.dll" \
        -noshadow -xml "$work/results.xml" || rc=$?
    total=$(grep -o 'total="[0-9]*"' "$work/results.xml" | head -1 | grep -o '[0-9]*' || echo 0)
    failed=$(grep -o 'failed="[0-9]*"' "$work/results.xml" | head -1 | grep -o '[0-9]*' || echo 0)
    echo "$((total - failed)) passed, $failed failed"
    exit $rc
    ;;
start)
    dotnet build src -nologo -v q
    dotnet build stubs/Peers -nologo -v q
    dotnet build stubs/Installer -nologo -v q
    services
    # The maker's cloud and update server, the venue's webhook receiver and mail server, on loopback.
    mkdir -p "$work/updates"
    [ -n "${ZENDENO_RELEASE:-}" ] && cp stubs/Installer/bin/Debug/net48/Installer.exe "$work/updates/ZendeNo-Setup-$ZENDENO_RELEASE.exe"
    # A start before this one left its stand-ins running: end them by the pid it saved.
    pid=$(cat "$work/peers.pid" 2>/dev/null || true)
    if [ -n "$pid" ] && kill "$pid" 2>/dev/null; then while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done; fi
    mono stubs/Peers/bin/Debug/net48/Peers.exe "$work/updates" "$work/peers-out" 8787 8788 2525 "$ZENDENO_SMTP_CERT" &
    echo $! > "$work/peers.pid"
    export ZENDENO_API=http://127.0.0.1:8787 ZENDENO_UPDATES=http://127.0.0.1:8787 ZENDENO_CAMERA=1
    export PATH=$root/stubs/bin:$PATH ZENDENO_SHELL_LOG=$work/shell.log ZENDENO_INSTALLER_LOG=$work/installer.log
    # The booth's own screen: an Xvfb display (:99 unless DISPLAY names one).
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:99
        xdpyinfo >/dev/null 2>&1 || { Xvfb :99 -screen 0 1280x800x24 & sleep 1; }
    fi
    exec mono src/bin/Debug/net48/ZendeNo.exe
    ;;
*)
    echo "usage: $0 test|start" >&2; exit 2 ;;
esac
