#!/usr/bin/env bash
# OpenSSH's sshd on 127.0.0.1:2222 with its own config and host key, for the SFTP and SSH tests.
# The test account signs in with a password; TCP forwarding is allowed for the tunnel tests.
set -euo pipefail
port=2222
dir=/tmp/allalin-sshd
mkdir -p "$dir" /run/sshd
id allalintest >/dev/null 2>&1 || useradd --create-home --shell /bin/bash allalintest
echo 'allalintest:allalin-test-password' | chpasswd
[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_ed25519"
cat > "$dir/sshd_config" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers allalintest
AllowTcpForwarding yes
GatewayPorts clientspecified
Subsystem sftp internal-sftp
CONF
if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then exit 0; fi
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for _ in $(seq 50); do
  ssh-keyscan -p $port -t ed25519 127.0.0.1 >/dev/null 2>&1 && exit 0
  sleep 0.2
done
echo "sshd did not answer on 127.0.0.1:$port" >&2
exit 1
