#!/usr/bin/env bash
# Starts the real SFTP (Debian openssh-server) and FTP/FTPS (Debian vsftpd) servers that
# tests/WelviRo.Tests/RemoteTests.cs talks to, on 127.0.0.1 only, with a throwaway user and folder.
# Needs root (apt-get, useradd). Safe to run again: a server that already listens is left alone.
#
# Settings (the tests read the same names and the same defaults):
#   REMOTE_TEST_HOST          127.0.0.1
#   REMOTE_TEST_SFTP_PORT     2222
#   REMOTE_TEST_FTP_PORT      2121   (plain FTP, explicit FTPS with a self-signed certificate)
#   REMOTE_TEST_USER          welvirotest
#   REMOTE_TEST_PASSWORD      welvirotest-pw
#   REMOTE_TEST_DIR           /srv/welviro-remote/files   (the user's folder; tests write into it)
#   REMOTE_TEST_SFTP_HOSTKEY  /srv/welviro-remote/ssh_host_ed25519_key.pub
#   REMOTE_TEST_FTPS_CERT     /srv/welviro-remote/ftps.crt
# These paths are fixed here; the two *_HOSTKEY/*_CERT names only let the tests find the files.
set -euo pipefail

HOST="${REMOTE_TEST_HOST:-127.0.0.1}"
SFTP_PORT="${REMOTE_TEST_SFTP_PORT:-2222}"
FTP_PORT="${REMOTE_TEST_FTP_PORT:-2121}"
USER_NAME="${REMOTE_TEST_USER:-welvirotest}"
PASSWORD="${REMOTE_TEST_PASSWORD:-welvirotest-pw}"
DIR="${REMOTE_TEST_DIR:-/srv/welviro-remote/files}"
BASE=/srv/welviro-remote

listening() { (exec 3<>"/dev/tcp/$HOST/$1") 2>/dev/null; }

if [ ! -x /usr/sbin/sshd ] || [ ! -x /usr/sbin/vsftpd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends openssh-server vsftpd openssl >/dev/null
fi

mkdir -p "$BASE" "$DIR" /run/sshd /var/run/vsftpd/empty
if ! id "$USER_NAME" >/dev/null 2>&1; then
    useradd --home-dir "$DIR" --shell /bin/sh "$USER_NAME"
fi
echo "$USER_NAME:$PASSWORD" | chpasswd
chown "$USER_NAME" "$DIR"
# The tests run as another user and put files here themselves.
chmod 0777 "$DIR"

if ! listening "$SFTP_PORT"; then
    [ -f "$BASE/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$BASE/ssh_host_ed25519_key"
    cat > "$BASE/sshd_config" <<EOF
Port $SFTP_PORT
ListenAddress $HOST
HostKey $BASE/ssh_host_ed25519_key
PidFile $BASE/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $USER_NAME
Subsystem sftp internal-sftp
EOF
    /usr/sbin/sshd -f "$BASE/sshd_config"
fi

if ! listening "$FTP_PORT"; then
    [ -f "$BASE/ftps.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=welviro-test" \
        -keyout "$BASE/ftps.key" -out "$BASE/ftps.crt" 2>/dev/null
    chmod 0644 "$BASE/ftps.crt"
    cat > "$BASE/vsftpd.conf" <<EOF
listen=YES
listen_ipv6=NO
listen_address=$HOST
listen_port=$FTP_PORT
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_address=$HOST
pasv_min_port=40000
pasv_max_port=40100
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
userlist_enable=NO
ssl_enable=YES
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
rsa_cert_file=$BASE/ftps.crt
rsa_private_key_file=$BASE/ftps.key
EOF
    /usr/sbin/vsftpd "$BASE/vsftpd.conf"
fi

for port in "$SFTP_PORT" "$FTP_PORT"; do
    for _ in $(seq 50); do listening "$port" && break; sleep 0.1; done
    listening "$port" || { echo "remote-servers: nothing listens on $HOST:$port" >&2; exit 1; }
done
echo "remote-servers: SFTP on $HOST:$SFTP_PORT, FTP/FTPS on $HOST:$FTP_PORT, user $USER_NAME, folder $DIR"
