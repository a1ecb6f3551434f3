#!/bin/bash
# Builds SeldeTor and its tests, then runs them with xunit's console runner under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SeldeTor.Tests/SeldeTor.Tests.csproj -c Release -nologo -v q
cd tests/SeldeTor.Tests/bin/Release/net48
set +e
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" SeldeTor.Tests.dll -noshadow -parallel none -xml sonuc.xml
kod=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("sonuc.xml").getroot().find("assembly")
n = lambda k: int(a.get(k) or 0)
print("%d passed, %d failed, %d skipped" % (n("passed"), n("failed") + n("errors"), n("skipped")))
PY
exit $kod
