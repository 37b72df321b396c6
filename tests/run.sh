#!/usr/bin/env bash
# Builds everything (the program, the Windows stand-in, the relay stand-in and the tests), makes
# the relay's test certificate, and runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ObvaLix.Tests/ObvaLix.Tests.csproj -nologo -v q
bash stubs/relay/make-cert.sh
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# A fresh HOME keeps the tests' settings, log, Downloads and registry apart from the user's.
HOME=$(mktemp -d) xvfb-run -a -s "-screen 0 1280x1024x24" \
  mono "$runner" \
  tests/ObvaLix.Tests/bin/Debug/net48/ObvaLix.Tests.dll -noshadow
