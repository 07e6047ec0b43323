#!/bin/bash
# Starts the example host (the host's part, under Mono) with the given arguments, from the current
# folder (relative paths are the user's); builds it first (incremental, quiet).
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
out=$(dotnet build "$root/example" -c Release -nologo -v q 2>&1) || { echo "$out" >&2; exit 1; }
MONO_IOMAP=all exec mono "$root/example/bin/Release/net48/GISquirrelHost.exe" "$@"
