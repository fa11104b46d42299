#!/usr/bin/env bash
# Builds src, stubs, example and tests, then runs the xunit tests under mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/CalroVex.Mercury.General.Tests.csproj -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
status=0
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/CalroVex.Mercury.General.Tests.dll -noshadow -parallel none -xml tests/bin/results.xml "$@" || status=$?
python3 -c "
import xml.etree.ElementTree as t; a=t.parse('tests/bin/results.xml').getroot().find('assembly')
print('xunit: %s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))"
exit $status
