#!/usr/bin/env bash
# Builds FreeDesktop, lays the stand-ins (see the README), starts the store stand-in and starts
# FreeDesktop under Mono, in Xvfb when there is no display. Arguments go to the program.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$here/src/FreeDesktop.csproj" -nologo -v q >&2
out="$here/src/bin/Debug/net48"
"$here/stubs/lay.sh" "$out"
data=${XDG_DATA_HOME:-$HOME/.local/share}
config="${XDG_CONFIG_HOME:-$HOME/.config}/FreeDesktop"

# The store's web API on this machine: the account store-owner may publish directly, the local
# user's account sends pull requests. gh is signed in as the local user unless it already is.
store="$data/FreeDesktop stand-ins/store"
port=${STORE_PORT:-8790}
mkdir -p "$store" "$config"
[ -f "$store/accounts" ] || printf 'owner-token store-owner\nuser-token %s\n' "$(id -un)" > "$store/accounts"
"$HOME/.local/bin/gh.exe" auth token > /dev/null 2>&1 || echo user-token | "$HOME/.local/bin/gh.exe" auth login --with-token
grep -qs '^store-api=' "$config/settings.txt" || echo "store-api=http://127.0.0.1:$port/" >> "$config/settings.txt"
mono "$out/stubs/store.exe" "$store" "$port" store-owner/freedesktop > /dev/null &
server=$!
trap 'kill $server 2> /dev/null' EXIT

export MONO_IOMAP=all PATH="$data/FreeDesktop stand-ins/bin:$PATH"
# Xvfb ends with its command, so it waits there for a window that --start opened to close too.
if [ -n "$DISPLAY" ]; then mono "$out/FreeDesktop.exe" "$@"
else xvfb-run -a bash -c 'mono "$@"; while pgrep -f "^[^ ]*mono[^ ]* $1" > /dev/null; do sleep 1; done' - "$out/FreeDesktop.exe" "$@"; fi
