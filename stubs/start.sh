#!/usr/bin/env bash
# The start: stubs/start.sh [PORT [eraseConfig [baudRate]]]. Builds and starts the stand-in API
# server (stubs/ApiServer) on http://127.0.0.1:5080, points the CLI at it, runs the CLI with the
# arguments given, then stops the server. NANOFRAMEWORK_BOARDS is kept when set; otherwise the
# boards are a fresh temporary copy of stubs/boards/.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
url=http://127.0.0.1:5080

dotnet build "$root/stubs/ApiServer" -v q -nologo -clp:ErrorsOnly >/dev/null
dotnet build "$root/Talritra.DeviceManager.Cli" -v q -nologo -clp:ErrorsOnly >/dev/null

log="$(mktemp)"
(cd "$root/stubs/ApiServer" && exec dotnet bin/Debug/net10.0/ApiServer.dll --urls "$url") >"$log" 2>&1 </dev/null &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do
  (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break
  kill -0 $server 2>/dev/null || { cat "$log"; exit 1; }
  sleep 0.2
done

export TALRITRA_API_URL="$url" CLOUDSMITH_API_URL="$url"
if [ -z "${NANOFRAMEWORK_BOARDS:-}" ]; then
  export NANOFRAMEWORK_BOARDS="$(mktemp -d)"
  cp "$root"/stubs/boards/*.json "$NANOFRAMEWORK_BOARDS"
  echo "Boards: $NANOFRAMEWORK_BOARDS"
fi
dotnet "$root/Talritra.DeviceManager.Cli/bin/Debug/net10.0/Talritra.DeviceManager.Cli.dll" "$@"
