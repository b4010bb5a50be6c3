#!/usr/bin/env bash
# Stand-in for the remote Intel machine, a device that is not rebuilt: everything on this machine
# (localhost), started and stopped by this script.
#   - its screen: an X display (Xvfb), red, showing an xterm (white) at its top left;
#   - RFB on 5900: x11vnc asking the password RFB_PASSWORD (device.conf);
#   - KVM redirection on 16994: x11vnc with no password (the redirection library does that
#     port's authentication), and TLS on 16995 to it through socat with a self-signed certificate;
#   - WS-Management on 16992 (wsman.py, digest credentials WSMAN_USER and WSMAN_PASSWORD; its log
#     is DEVICE_DIR/wsman.log), and TLS on 16993 to it through socat.
# The certificate is added to this user's trusted certificates in Mono (the store that its TLS
# checks, and the one that X509Store reads), as a user who accepts the device's certificate would.
# Use: bash stubs/device/device.sh start | stop
set -u
here=$(cd "$(dirname "$0")" && pwd)
# device.conf gives each setting that the environment does not
while IFS='=' read -r k v; do
  case "$k" in ''|\#*) continue ;; esac
  [ -n "${!k:-}" ] || export "$k=$v"
done <"$here/device.conf"
mkdir -p "$DEVICE_DIR"
pids="$DEVICE_DIR/pids"

wait_port() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.1; done; echo "port $1 did not open" >&2; return 1; }
run() { "$@" >>"$DEVICE_DIR/device.log" 2>&1 & echo $! >>"$pids"; }

# waits (at most 10 s) until the processes that it ended are gone (or only zombies), so that a
# start right after it finds the display and the ports free
stop() {
  [ -f "$pids" ] || return 0
  local ended; ended=$(paste -sd, "$pids")
  kill $(cat "$pids") 2>/dev/null
  for _ in $(seq 100); do ps -o stat= -p "$ended" | grep -qv '^Z' || break; sleep 0.1; done
  rm -f "$pids"
}

start() {
  stop
  run Xvfb "$DEVICE_DISPLAY" -screen 0 800x600x24 -nolisten tcp -noreset
  for _ in $(seq 50); do DISPLAY=$DEVICE_DISPLAY xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
  DISPLAY=$DEVICE_DISPLAY xsetroot -solid red
  DISPLAY=$DEVICE_DISPLAY run xterm -geometry 80x24+0+0 -bg white -fg black -e bash --norc
  x11vnc -storepasswd "$RFB_PASSWORD" "$DEVICE_DIR/rfbpasswd" >/dev/null 2>&1
  run x11vnc -display "$DEVICE_DISPLAY" -localhost -rfbport 5900 -rfbauth "$DEVICE_DIR/rfbpasswd" -forever -shared -nocursor -quiet
  run x11vnc -display "$DEVICE_DISPLAY" -localhost -rfbport 16994 -nopw -forever -shared -nocursor -quiet
  [ -f "$DEVICE_DIR/device.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
      -keyout "$DEVICE_DIR/device.key" -out "$DEVICE_DIR/device.pem" >/dev/null 2>&1
  run socat "OPENSSL-LISTEN:16995,bind=127.0.0.1,reuseaddr,fork,cert=$DEVICE_DIR/device.pem,key=$DEVICE_DIR/device.key,verify=0" TCP:127.0.0.1:16994
  openssl x509 -in "$DEVICE_DIR/device.pem" -outform der -out "$DEVICE_DIR/device.cer"
  certmgr -add -c Trust "$DEVICE_DIR/device.cer" >/dev/null 2>&1
  mkdir -p ~/.config/.mono/new-certs/Trust
  cp "$DEVICE_DIR/device.pem" ~/.config/.mono/new-certs/Trust/"$(openssl x509 -in "$DEVICE_DIR/device.pem" -hash -noout)".0
  : >"$DEVICE_DIR/wsman.log"
  run python3 "$here/wsman.py" 16992
  run socat "OPENSSL-LISTEN:16993,bind=127.0.0.1,reuseaddr,fork,cert=$DEVICE_DIR/device.pem,key=$DEVICE_DIR/device.key,verify=0" TCP:127.0.0.1:16992
  wait_port 5900 && wait_port 16994 && wait_port 16995 && wait_port 16992 && wait_port 16993
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "use: $0 start|stop" >&2; exit 2 ;;
esac
