# Sourced by stubs/run and tests/run. serve COMMAND...: starts COMMAND PORT in the background on a
# free local port, waits until it listens, and points karen-update at it through KAREN_HOMEURL.
serve() {
  port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
  "$@" "$port" >/dev/null 2>&1 &
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
  export KAREN_HOMEURL="http://127.0.0.1:$port"
}
