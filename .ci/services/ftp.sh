#!/usr/bin/env bash
# vsftpd on 127.0.0.1:2121, passive ports on 127.0.0.1, for the FTP tests: plain FTP and explicit
# FTPS, with a certificate for 127.0.0.1 that the system store is made to trust (as FluentFTP checks
# it). It serves the test account that sshd.sh makes (made here too when this script runs first).
set -euo pipefail
port=2121
dir=/tmp/allalin-vsftpd
mkdir -p "$dir" /var/run/vsftpd/empty
id allalintest >/dev/null 2>&1 || useradd --create-home --shell /bin/bash allalintest
echo 'allalintest:allalin-test-password' | chpasswd
if [ ! -f "$dir/ftp.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -keyout "$dir/ftp.key" -out "$dir/ftp.crt" 2>/dev/null
  cp "$dir/ftp.crt" /usr/local/share/ca-certificates/allalin-test-ftp.crt
  update-ca-certificates >/dev/null 2>&1
fi
cat > "$dir/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$port
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=30000
pasv_max_port=30100
pam_service_name=vsftpd
userlist_enable=NO
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
ssl_enable=YES
rsa_cert_file=$dir/ftp.crt
rsa_private_key_file=$dir/ftp.key
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
xferlog_enable=YES
vsftpd_log_file=$dir/vsftpd.log
CONF
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
  /usr/sbin/vsftpd "$dir/vsftpd.conf" &
  disown || true
fi
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && exit 0
  sleep 0.2
done
echo "vsftpd did not answer on 127.0.0.1:$port" >&2
exit 1
