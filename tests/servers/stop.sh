#!/bin/bash
# Stops the test FTP and SFTP servers by pid.
for f in /tmp/selreto-servers/vsftpd.pid /tmp/selreto-servers/sshd.pid; do
  [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null; rm -f "$f"
done
exit 0
