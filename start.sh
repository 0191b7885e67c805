#!/usr/bin/env bash
# Builds the site, installs the realm's signing certificate and serves the site at
# http://127.0.0.1:8080/ with fastcgi-mono-server4 behind nginx. Ctrl-C stops both.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
run="$root/host/run"
mkdir -p "$run"/{body,fastcgi,proxy,uwsgi,scgi} "$root/web/App_Data"
export MONO_IOMAP=all

dotnet build "$root/web/NorsaNo.Web.csproj" -nologo -v q

# The signing certificate: made once (self-signed, with the serial web.config names), kept in
# host/run, and (re)installed in Mono's machine store on each start.
serial=$(sed -n 's/.*signingCert="\([0-9A-Fa-f]*\)".*/\1/p' "$root/web/web.config" | head -1)
if [ ! -f "$run/signing.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=NorsaNo signing" \
    -set_serial "0x$serial" -keyout "$run/signing.key" -out "$run/signing.crt" 2>/dev/null
  openssl pkcs12 -export -in "$run/signing.crt" -inkey "$run/signing.key" -passout pass:norsano \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$run/signing.pfx"
fi
mcs -nologo -out:"$run/InstallCertificate.exe" "$root/host/InstallCertificate.cs"
mono "$run/InstallCertificate.exe" "$run/signing.pfx" norsano

sed -e "s#@ROOT@#$root#g" -e "s#@RUN@#$run#g" "$root/host/nginx.conf" > "$run/nginx.conf"

fastcgi-mono-server4 /applications=/:"$root/web" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
fcgi=$!
nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $web $fcgi 2>/dev/null; wait 2>/dev/null; echo stopped' INT TERM EXIT
echo "Serving http://127.0.0.1:8080/ (Ctrl-C to stop)"
wait
