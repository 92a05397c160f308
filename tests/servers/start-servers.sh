#!/usr/bin/env bash
# Starts the local upload servers that tests/AlterPhone.Tests/Core/UploadTests.cs talks to, all on
# 127.0.0.1 and all for the user aptest / aptest-pw:
#   WebDAV (apache2 + mod_dav)      http://127.0.0.1:18080/dav/   files in /srv/alterphone-test/dav
#   FTP and explicit FTPS (vsftpd)  127.0.0.1:2121                chroot /srv/alterphone-test/home
#   SFTP (openssh-server)           127.0.0.1:2222                chroot /srv/alterphone-test/home,
#                                                                 starting in its /recordings
# Run as root on Debian 12 with apache2, vsftpd, openssh-server and openssl installed. Running it
# again restarts the servers with a fresh config. Stop them with: start-servers.sh stop
set -euo pipefail
B=/srv/alterphone-test
U=aptest
P=aptest-pw

stop() {
  for f in "$B/apache.pid" "$B/vsftpd.pid" "$B/sshd.pid"; do
    [ -s "$f" ] || continue
    pid=$(cat "$f")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$f"
  done
}
stop
[ "${1:-}" = stop ] && exit 0

# The user's home is the FTP and SFTP chroot: sshd wants it owned by root and not writable by
# others, so uploads go to the writable "recordings" inside it.
mkdir -p "$B/home" "$B/dav" "$B/run" "$B/davlock"
id "$U" >/dev/null 2>&1 || useradd --home-dir "$B/home" --no-create-home --shell /bin/bash "$U"
echo "$U:$P" | chpasswd
chown root:root "$B" "$B/home"
chmod 755 "$B" "$B/home"
mkdir -p "$B/home/recordings"
chown "$U:$U" "$B/home/recordings"
chown www-data:www-data "$B/dav" "$B/davlock"
# The FTPS uploader validates the server certificate: sign it for 127.0.0.1 with a test CA that
# the system and Mono trust (ca-certificates-mono runs cert-sync on update-ca-certificates).
if [ ! -f "$B/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AlterPhone test CA" -keyout "$B/ca.key" -out "$B/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -keyout "$B/key.pem" -out "$B/cert.csr" 2>/dev/null
  echo "subjectAltName=IP:127.0.0.1" >"$B/san.ext"
  openssl x509 -req -in "$B/cert.csr" -CA "$B/ca.pem" -CAkey "$B/ca.key" -CAcreateserial -days 3650 \
    -extfile "$B/san.ext" -out "$B/cert.pem" 2>/dev/null
fi
cp "$B/ca.pem" /usr/local/share/ca-certificates/alterphone-test-ca.crt
update-ca-certificates >/dev/null 2>&1
[ -f "$B/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$B/ssh_host_ed25519_key"
[ -f "$B/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$B/ssh_host_rsa_key"

# WebDAV: its own apache2 instance, so Debian's default site on port 80 stays off.
htpasswd -bc "$B/dav.passwd" "$U" "$P" 2>/dev/null
M=/usr/lib/apache2/modules
cat >"$B/apache.conf" <<EOF
ServerRoot /etc/apache2
ServerName 127.0.0.1
Listen 127.0.0.1:18080
PidFile $B/apache.pid
ErrorLog $B/apache-error.log
User www-data
Group www-data
DefaultRuntimeDir $B/run
Mutex file:$B/run
LoadModule mpm_event_module $M/mod_mpm_event.so
LoadModule authz_core_module $M/mod_authz_core.so
LoadModule authz_user_module $M/mod_authz_user.so
LoadModule authn_core_module $M/mod_authn_core.so
LoadModule authn_file_module $M/mod_authn_file.so
LoadModule auth_basic_module $M/mod_auth_basic.so
LoadModule alias_module $M/mod_alias.so
LoadModule dav_module $M/mod_dav.so
LoadModule dav_fs_module $M/mod_dav_fs.so
DavLockDB $B/davlock/lock
Alias /dav $B/dav
<Directory $B/dav>
  Dav On
  AuthType Basic
  AuthName dav
  AuthUserFile $B/dav.passwd
  Require valid-user
</Directory>
EOF
apache2 -f "$B/apache.conf" -k start

# FTP: plain and explicit TLS on the same port; TLS is offered, not forced.
mkdir -p /var/run/vsftpd/empty
cat >"$B/vsftpd.conf" <<EOF
listen=YES
listen_address=127.0.0.1
listen_port=2121
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
chroot_local_user=YES
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40100
pasv_max_port=40199
seccomp_sandbox=NO
ssl_enable=YES
rsa_cert_file=$B/cert.pem
rsa_private_key_file=$B/key.pem
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
strict_ssl_read_eof=NO
ssl_ciphers=HIGH
pam_service_name=vsftpd
vsftpd_log_file=$B/vsftpd.log
EOF
vsftpd "$B/vsftpd.conf" >>"$B/vsftpd.out" 2>&1 </dev/null &
echo $! >"$B/vsftpd.pid"

# SFTP: its own sshd on 127.0.0.1:2222, password login, the test user chrooted to internal-sftp.
mkdir -p /run/sshd
cat >"$B/sshd_config" <<EOF
Port 2222
ListenAddress 127.0.0.1
HostKey $B/ssh_host_ed25519_key
HostKey $B/ssh_host_rsa_key
PidFile $B/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
Subsystem sftp internal-sftp
AllowUsers $U
Match User $U
  ChrootDirectory $B/home
  ForceCommand internal-sftp -d /recordings
EOF
/usr/sbin/sshd -f "$B/sshd_config"

# Wait until all three answer.
for port in 18080 2121 2222; do
  for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    sleep 0.2
  done
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null || { echo "server on 127.0.0.1:$port did not start" >&2; exit 1; }
done
echo "upload servers up: WebDAV :18080, FTP/FTPS :2121, SFTP :2222"
