#!/usr/bin/env bash
# Starts what FeedBack needs here: builds the VanMail.dll stand-in (stubs/libVanMail.so), the support-server
# stand-in and an SMTP server (python3-aiosmtpd) on loopback. With a command, runs it with the program's
# settings (MONO_IOMAP, LD_LIBRARY_PATH, http_proxy) and then ends the servers; without one, runs until Ctrl-C.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export SMTP_PORT=${SMTP_PORT:-8025} SUPPORT_PORT=${SUPPORT_PORT:-8081}
export SMTP_USER=${SMTP_USER:-feedback@support.example} SMTP_PASSWORD=${SMTP_PASSWORD:-secret}
export FEEDBACK_MAILDIR=${FEEDBACK_MAILDIR:-$(dirname "$here")/mail}
gcc -shared -fPIC -o "$here/libVanMail.so" "$here/VanMail.c" -lcurl
/usr/bin/python3 "$here/support_server.py" "$SUPPORT_PORT" 127.0.0.1 "$SMTP_PORT" "$SMTP_USER" "$SMTP_PASSWORD" &
support=$!
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$FEEDBACK_MAILDIR" &
smtp=$!
trap 'kill $support $smtp' EXIT
for port in "$SUPPORT_PORT" "$SMTP_PORT"; do
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.2
    done
done
echo "support server on 127.0.0.1:$SUPPORT_PORT, SMTP on 127.0.0.1:$SMTP_PORT; mail lands in $FEEDBACK_MAILDIR/new"
if [ $# -eq 0 ]; then
    wait
else
    MONO_IOMAP=all LD_LIBRARY_PATH="$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" http_proxy="http://127.0.0.1:$SUPPORT_PORT" "$@"
fi
