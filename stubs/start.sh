#!/usr/bin/env bash
# Starts the desktop program on this machine with its stand-ins: the agent CLI stand-ins first on PATH,
# the cloud account stand-in (PELNOTRO_CLOUD_URL), the tracker stand-in (PELNOTRO_TRELLO_API_URL), the
# Figma stand-in (PELNOTRO_FIGMA_MCP_URL) and the update feed on loopback. Without a display it runs under
# xvfb-run.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cloud_port="${PELNOTRO_CLOUD_PORT:-8787}" feed_port="${PELNOTRO_FEED_PORT:-8788}" tracker_port="${TRACKER_STANDIN_PORT:-8789}" figma_port="${PELNOTRO_FIGMA_PORT:-8790}"
export PELNOTRO_NATIVE_DATA_DIR="${PELNOTRO_NATIVE_DATA_DIR:-$(mktemp -d)}"
dotnet build -v q --nologo "$root/001_PelnotroNativeDesktop/PelnotroNativeDesktop.csproj" >/dev/null
python3 "$root/stubs/cloud-server/server.py" "$cloud_port" >/dev/null 2>&1 & cloud=$!
python3 "$root/stubs/tracker-server/server.py" "$tracker_port" >/dev/null 2>&1 & tracker=$!
python3 "$root/stubs/figma-server/server.py" "$figma_port" >/dev/null 2>&1 & figma=$!
python3 "$root/stubs/update-feed/make_feed.py" "$PELNOTRO_NATIVE_DATA_DIR/feed" --serve "$feed_port" >/dev/null 2>&1 & feed=$!
trap 'kill $cloud $tracker $figma $feed 2>/dev/null || true' EXIT
export PATH="$root/stubs/bin:$PATH" PELNOTRO_CLOUD_URL="http://127.0.0.1:$cloud_port" PELNOTRO_TRELLO_API_URL="http://127.0.0.1:$tracker_port" \
  PELNOTRO_FIGMA_MCP_URL="http://127.0.0.1:$figma_port/mcp"
echo "data: $PELNOTRO_NATIVE_DATA_DIR  cloud: $PELNOTRO_CLOUD_URL  trackers: http://127.0.0.1:$tracker_port  figma: $PELNOTRO_FIGMA_MCP_URL  update feed: http://127.0.0.1:$feed_port/"
program="$root/001_PelnotroNativeDesktop/bin/Debug/net10.0/pelnotro-agents-hub-native.dll"
if [ -n "${DISPLAY:-}" ]; then dotnet "$program" "$@"; else xvfb-run -a -s "-screen 0 1440x960x24" dotnet "$program" "$@"; fi
