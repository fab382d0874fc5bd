#!/usr/bin/env bash
# Builds every program and stand-in (SodiumComputerLink.sln), then runs the tests under Mono on a
# private Xvfb display, with HOME in a fresh temporary folder so that the machine's own Mono
# registry, LocalApplicationData and DPAPI keys stay untouched.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SodiumComputerLink.sln -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
env -u XDG_DATA_HOME -u XDG_CONFIG_HOME HOME="$home" xvfb-run -a -s "-screen 0 1280x900x24" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Tests.dll -noshadow
