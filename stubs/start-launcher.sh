#!/usr/bin/env bash
# Starts the launcher here, through the stand-ins in stubs/: the stand-in server (reused when one already listens on
# the port, so portal sessions outlive a restart of the launcher), HTTPS_PROXY, HTTP_PROXY and SSL_CERT_FILE pointing
# at it, stubs/ first on PATH (wine, xdg-open, WindowsPowerShell/v1.0/powershell.exe), and a game folder stubs/run/game
# (psobb.exe, Qualarex.ini, the launcher built into launcher/). Logs: stubs/run/standin.log, stubs/run/desktop.log.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
run="$stubs/run"
game="$run/game"
port="${QUALAREX_STANDIN_PORT:-8899}"
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }

mkdir -p "$game/launcher"
if ! listening; then
  rm -f "$run/standin-cert.pem"
  nohup python3 "$stubs/standin.py" --port "$port" >> "$run/standin.log" 2>&1 &
  for _ in $(seq 100); do listening && break; sleep 0.1; done
fi
dotnet build "$stubs/../src/Qualarex.Launcher/Launcher.csproj" -o "$game/launcher" -v quiet -nologo -clp:ErrorsOnly
[ -f "$game/psobb.exe" ] || printf 'stand-in game client\n' > "$game/psobb.exe"
[ -f "$game/Qualarex.ini" ] || printf '[COMMON]\nFPSEnable=False\n' > "$game/Qualarex.ini"

export HTTPS_PROXY="http://127.0.0.1:$port" HTTP_PROXY="http://127.0.0.1:$port" SSL_CERT_FILE="$run/standin-cert.pem"
export PATH="$stubs:$PATH"
exec "$game/launcher/Launcher" "$@"
