#!/usr/bin/env bash
# Lays the stand-ins named in the README where the program looks for what they stand in for:
# the app stand-in as each app's executable under ~/.local/share (ChatGPT's as a Store package with
# its AppxManifest.xml, registered in Mono's file registry), Claude's claude:// link command, the
# Windows tools in a folder to put on PATH ("FreeDesktop stand-ins/bin"), and the link that makes
# \\?\ paths name the same folder. Takes the build's output folder.
set -e
out=${1:?usage: lay.sh <build output folder>}
data=${XDG_DATA_HOME:-$HOME/.local/share}
# The program lists the settings folder, which a new home may not have yet.
mkdir -p "${XDG_CONFIG_HOME:-$HOME/.config}"
lay() { mkdir -p "$(dirname "$2")"; cp "$out/stubs/$1" "$2.new"; mv -f "$2.new" "$2"; }
lay app "$data/AnthropicClaude/claude.exe"
lay app "$data/Programs/antigravity/Antigravity.exe"
lay app "$data/Programs/@opencodedesktop/OpenCode.exe"
package=openai.codex_1.0.0.0_x64__standin
root="$data/FreeDesktop stand-ins/$package"
lay app "$root/app/ChatGPT.exe"
printf '<Package><Applications><Application Id="App" Executable="app\\ChatGPT.exe"/></Applications></Package>\n' > "$root/AppxManifest.xml"
key="$HOME/.mono/registry/CurrentUser/software/classes/local settings/software/microsoft/windows/currentversion/appmodel/repository/packages/$package"
mkdir -p "$key"
printf '<values>\n<value name="PackageRootFolder"\ntype="string">%s</value>\n</values>\n' "$root" > "$key/values.xml"
key="$HOME/.mono/registry/CurrentUser/software/classes/claude/shell/open/command"
if [ ! -f "$key/values.xml" ]; then
    mkdir -p "$key"
    printf '<values>\n<value name=""\ntype="string">&quot;%s&quot; &quot;%%1&quot;</value>\n</values>\n' "$data/AnthropicClaude/claude.exe" > "$key/values.xml"
fi
# The coding agents where the program looks: claude.exe in ~/.local/bin, and the ones in the
# "resources" folders beside the ChatGPT and OpenCode stand-ins.
lay agent.exe "$HOME/.local/bin/claude.exe"
cp "$(dirname "$0")/tools/gh.exe" "$HOME/.local/bin/gh.exe"
lay agent.exe "$root/app/resources/codex.exe"
lay agent.exe "$data/Programs/@opencodedesktop/resources/opencode-cli.exe"
mkdir -p "$data/FreeDesktop stand-ins/bin"
cp "$(dirname "$0")"/tools/{taskkill,explorer,winget}.exe "$data/FreeDesktop stand-ins/bin/"
# Under MONO_IOMAP=all, \\?\/home/x reads as /?/home/x.
if [ ! -e "/?" ]; then ln -s / "/?" 2>/dev/null || echo "lay.sh: could not link /? to / (needs root); export, clear and remove fail without it" >&2; fi
