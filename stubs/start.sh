#!/usr/bin/env bash
# Builds FreeDesktop, lays the stand-ins (see the README) and starts it under Mono, in Xvfb when
# there is no display. Arguments go to the program.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/src/FreeDesktop.csproj" -nologo -v q >&2
out="$here/src/bin/Debug/net48"
"$here/stubs/lay.sh" "$out"
export MONO_IOMAP=all PATH="${XDG_DATA_HOME:-$HOME/.local/share}/FreeDesktop stand-ins/bin:$PATH"
if [ -n "$DISPLAY" ]; then exec mono "$out/FreeDesktop.exe" "$@"; fi
exec xvfb-run -a mono "$out/FreeDesktop.exe" "$@"
