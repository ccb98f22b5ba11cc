#!/usr/bin/env bash
# Local mail servers for the Dalsanix.Mail tests, on 127.0.0.1 only:
#   dovecot (IMAP + POP3, Debian's dovecot-imapd/pop3d) from a config of its own, and
#   aiosmtpd (Debian's python3-aiosmtpd) as SMTP, delivering into the same user's Maildir.
# `servers.sh start` prints `export CUPPER_TEST_*=...` lines on stdout (eval them);
# `servers.sh stop [STATE_DIR]` stops both by the pids kept in the state dir
# (default: $CUPPER_TEST_STATE_DIR).
set -euo pipefail

# One mailbox per user, so the SMTP, POP3 and IMAP tests do not see each other's mail.
# aiosmtpd delivers every message into the first user's Maildir.
USERS="cupper pop3 imap"
DOMAIN="example.test"
USER_PASS="cupper-pass"

free_port() {
    /usr/bin/python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1]); s.close()'
}

wait_port() {   # wait_port PORT -> 0 when something listens, within 15 s
    for _ in $(seq 1 150); do
        if /usr/bin/python3 -c "import socket,sys; socket.create_connection(('127.0.0.1',$1),0.2).close()" 2>/dev/null; then
            return 0
        fi
        sleep 0.1
    done
    return 1
}

start() {
    local dir imap pop3 smtp
    dir=$(mktemp -d /tmp/cupper-mail.XXXXXX)
    chmod 755 "$dir"
    imap=$(free_port); pop3=$(free_port); smtp=$(free_port)
    while [ "$pop3" = "$imap" ]; do pop3=$(free_port); done
    while [ "$smtp" = "$imap" ] || [ "$smtp" = "$pop3" ]; do smtp=$(free_port); done

    mkdir -p "$dir/run" "$dir/state" "$dir/home"
    : > "$dir/passwd"
    local u
    for u in $USERS; do
        mkdir -p "$dir/mail/$u"/{cur,new,tmp}
        echo "$u@$DOMAIN:{PLAIN}$USER_PASS::::::" >> "$dir/passwd"
    done
    chown -R dovecot:dovecot "$dir/home" "$dir/mail" "$dir/passwd"

    cat > "$dir/dovecot.conf" <<EOF
instance_name = cupper-test-$(basename "$dir")
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
listen = 127.0.0.1
protocols = imap pop3
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
default_login_user = dovenull
default_internal_user = dovecot
first_valid_uid = 1
mail_location = maildir:$dir/mail/%n
mailbox_idle_check_interval = 1 secs
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $dir/passwd
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$dir/home
}
service imap-login {
  inet_listener imap {
    port = $imap
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = $pop3
  }
  inet_listener pop3s {
    port = 0
  }
}
EOF

    dovecot -c "$dir/dovecot.conf" >&2
    # The daemonized master writes its pid file itself, possibly just after the launcher returns.
    for _ in $(seq 1 50); do [ -s "$dir/run/master.pid" ] && break; sleep 0.1; done
    cp "$dir/run/master.pid" "$dir/dovecot.pid"

    setpriv --reuid=dovecot --regid=dovecot --init-groups \
        /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$smtp" -c aiosmtpd.handlers.Mailbox "$dir/mail/cupper" \
        >"$dir/aiosmtpd.log" 2>&1 </dev/null &
    echo $! > "$dir/aiosmtpd.pid"

    for p in "$imap" "$pop3" "$smtp"; do
        if ! wait_port "$p"; then
            echo "servers.sh: nothing listens on 127.0.0.1:$p; logs in $dir" >&2
            stop "$dir"
            return 1
        fi
    done

    echo "export CUPPER_TEST_STATE_DIR=$dir"
    echo "export CUPPER_TEST_IMAP_PORT=$imap"
    echo "export CUPPER_TEST_POP3_PORT=$pop3"
    echo "export CUPPER_TEST_SMTP_PORT=$smtp"
    echo "export CUPPER_TEST_USER=cupper@$DOMAIN"
    echo "export CUPPER_TEST_POP3_USER=pop3@$DOMAIN"
    echo "export CUPPER_TEST_IMAP_USER=imap@$DOMAIN"
    echo "export CUPPER_TEST_PASSWORD=$USER_PASS"
    echo "export CUPPER_TEST_MAILDIR=$dir/mail/cupper"
}

stop() {
    local dir=${1:-${CUPPER_TEST_STATE_DIR:-}}
    if [ -z "$dir" ] || [ ! -d "$dir" ]; then
        echo "servers.sh stop: no state dir (give it or set CUPPER_TEST_STATE_DIR)" >&2
        return 1
    fi
    local f pid
    for f in aiosmtpd.pid dovecot.pid; do
        [ -f "$dir/$f" ] || continue
        pid=$(cat "$dir/$f")
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        rm -f "$dir/$f"
    done
    case "$dir" in /tmp/cupper-mail.*) rm -rf "$dir" ;; esac
}

case "${1:-}" in
    start) start ;;
    stop) stop "${2:-}" ;;
    *) echo "usage: $0 start | stop [STATE_DIR]" >&2; exit 2 ;;
esac
