#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono (WinForms needs an X display, so under xvfb-run).
set -eu
cd "$(dirname "$0")"
dotnet build TabbyCat.sln -nologo -v q
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/TabbyCat.Tests/bin/Debug/net48/TabbyCat.Tests.dll
