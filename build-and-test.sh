#!/usr/bin/env bash
# Builds src, stubs, example and tests, then runs the xunit tests under mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/CalroVex.Mercury.General.Tests.csproj -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/CalroVex.Mercury.General.Tests.dll -noshadow -parallel none
