#!/usr/bin/env bash
# Builds everything and runs all tests under Mono on a virtual display; prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
rm -f bin/results.xml
status=0
xvfb-run -a mono --debug "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Renvenia.IntegrationPlugIn.Tests.dll -noshadow -xml bin/results.xml "$@" || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('bin/results.xml').getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $status
