#!/bin/bash
# Starts the test FTP (vsftpd, 127.0.0.1:2121) and SFTP (sshd, 127.0.0.1:22) servers for user ftptest/ftppass.
# Their pids go to /tmp/selreto-servers/*.pid; stop.sh stops them.
here="$(cd "$(dirname "$0")" && pwd)"
dir=/tmp/selreto-servers
mkdir -p "$dir" /var/run/vsftpd/empty /run/sshd
id ftptest >/dev/null 2>&1 || useradd -m -s /bin/bash ftptest
echo "ftptest:ftppass" | chpasswd
mkdir -p /home/ftptest/upload && chown ftptest /home/ftptest/upload
[ -f "$dir/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/ssh_host_ed25519_key"
/usr/sbin/vsftpd "$here/vsftpd.conf" > "$dir/vsftpd.log" 2>&1 &
echo $! > "$dir/vsftpd.pid"
/usr/sbin/sshd -f "$here/sshd_config" -E "$dir/sshd.log"
for i in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && exit 0
  sleep 0.1
done
echo "servers did not start" >&2; exit 1
