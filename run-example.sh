#!/bin/bash
# Starts the example host (the host's part, under Mono) with the given arguments; builds it first
# when it has not been built.
set -euo pipefail
cd "$(dirname "$0")"
exe=example/bin/Release/net48/GISquirrelHost.exe
[ -f "$exe" ] || dotnet build example -c Release -nologo -v q >/dev/null
MONO_IOMAP=all exec mono "$exe" "$@"
