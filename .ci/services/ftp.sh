#!/usr/bin/env bash
# vsftpd on 127.0.0.1:2121, passive ports on 127.0.0.1, for the FTP tests. It serves the test
# account that sshd.sh makes (made here too when this script runs first).
set -euo pipefail
port=2121
dir=/tmp/allalin-vsftpd
mkdir -p "$dir" /var/run/vsftpd/empty
id allalintest >/dev/null 2>&1 || useradd --create-home --shell /bin/bash allalintest
echo 'allalintest:allalin-test-password' | chpasswd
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
