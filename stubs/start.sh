#!/usr/bin/env bash
# Starts StoryTalkWin here: builds it, starts the chat API stand-in on 127.0.0.1:8787 with the key that
# mock_key.txt hands the program, and runs the program on $DISPLAY, or under Xvfb when there is none,
# with STORYTALK_LLM_ENDPOINT pointed at the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
npm ci --no-audit --no-fund >/dev/null
dotnet build src/StoryTalkWin.csproj -v q -nologo
dotnet build stubs/ChatApi/ChatApi.csproj -v q -nologo
out=src/bin/Debug/net48
key=${STORYTALK_STUB_KEY:-sk-local-stand-in-0000}
echo "$key" > "$out/mock_key.txt"
mono stubs/ChatApi/bin/Debug/net48/ChatApi.exe 8787 "$key" &
api=$!
trap 'kill $api' EXIT
export STORYTALK_LLM_ENDPOINT=http://127.0.0.1:8787/chat/completions
if [ -n "${DISPLAY:-}" ]; then
  mono "$out/StoryTalkWin.exe"
else
  xvfb-run -a -s "-screen 0 1280x1024x24" mono "$out/StoryTalkWin.exe"
fi
