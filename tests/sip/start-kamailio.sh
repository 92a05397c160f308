#!/bin/sh
# Starts Debian's kamailio as the tests' SIP registrar and proxy on 127.0.0.1
# (UDP/TCP 5060, TLS 5061 and 5062), accounts 101..105 with passwords pass101..pass105 (201, 202: the window tests).
# Idempotent: does nothing when it already runs with this config (restarts it when the
# config changed). Stop: kill "$(cat /tmp/alterphone-kamailio/kamailio.pid)".
set -e
STATE=/tmp/alterphone-kamailio
PID=$STATE/kamailio.pid
mkdir -p "$STATE/db" "$STATE/run"
HERE=$(cd "$(dirname "$0")" && pwd)
sed "s!__STATE__!$STATE!" "$HERE/kamailio.cfg" > "$STATE/kamailio.cfg.new"
if [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; then
	if cmp -s "$STATE/kamailio.cfg.new" "$STATE/kamailio.cfg"; then rm "$STATE/kamailio.cfg.new"; exit 0; fi
	kill "$(cat "$PID")"
	while kill -0 "$(cat "$PID")" 2>/dev/null; do sleep 0.2; done
	sleep 1
fi
rm -f "$PID"
mv "$STATE/kamailio.cfg.new" "$STATE/kamailio.cfg"
# TLS 5061 shows a certificate for 127.0.0.1 from a test CA that the system and Mono trust
# (ca-certificates-mono runs cert-sync on update-ca-certificates); TLS 5062 a self-signed one.
if [ ! -f "$STATE/ca.pem" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AlterPhone SIP test CA" \
		-keyout "$STATE/ca.key" -out "$STATE/ca.pem" >/dev/null 2>&1
	openssl req -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -keyout "$STATE/key.pem" -out "$STATE/cert.csr" >/dev/null 2>&1
	echo "subjectAltName=IP:127.0.0.1" > "$STATE/san.ext"
	openssl x509 -req -in "$STATE/cert.csr" -CA "$STATE/ca.pem" -CAkey "$STATE/ca.key" -CAcreateserial -days 3650 \
		-extfile "$STATE/san.ext" -out "$STATE/cert.pem" >/dev/null 2>&1
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
		-keyout "$STATE/self-key.pem" -out "$STATE/self-cert.pem" >/dev/null 2>&1
fi
cp "$STATE/ca.pem" /usr/local/share/ca-certificates/alterphone-sip-test-ca.crt
update-ca-certificates >/dev/null 2>&1
cat > "$STATE/tls.cfg" <<TLS
[server:default]
method = TLSv1.2+
verify_certificate = no
require_certificate = no
private_key = $STATE/key.pem
certificate = $STATE/cert.pem

[server:127.0.0.1:5062]
method = TLSv1.2+
verify_certificate = no
require_certificate = no
private_key = $STATE/self-key.pem
certificate = $STATE/self-cert.pem

[client:default]
method = TLSv1.2+
verify_certificate = no
require_certificate = no
TLS
printf 'table_name(string) table_version(int)\nsubscriber:7\nlocation:9\n' > "$STATE/db/version"
{
	echo 'id(int,auto) username(string) domain(string) password(string) ha1(string,null) ha1b(string,null)'
	for n in 101 102 103 104 105 201 202; do echo "$n:$n:127.0.0.1:pass$n::"; done
} > "$STATE/db/subscriber"
/usr/sbin/kamailio -f "$STATE/kamailio.cfg" -P "$PID" -Y "$STATE/run" -w "$STATE" -m 64 -M 8 -E >"$STATE/kamailio.log" 2>&1
for i in 1 2 3 4 5 6 7 8 9 10; do
	[ -f "$PID" ] && exit 0
	sleep 0.5
done
cat "$STATE/kamailio.log" >&2
exit 1
