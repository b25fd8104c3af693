#!/usr/bin/env bash
# Builds everything, starts the stand-ins, runs all tests under Mono, stops the stand-ins and
# prints "N passed, N failed". The exit code is the tests'.
set -u
cd "$(dirname "$0")"
dotnet build -c Release -v q -nologo stubs/SqlServer/SqlServer.csproj || exit 1
dotnet build -c Release -v q -nologo tests/Melvinix.Tests.csproj || exit 1
dotnet build -c Release -v q -nologo example/Example.csproj || exit 1
bash stubs/start.sh tests/AlphaII.data.sql || exit 1
runner=$(ls ${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
(cd tests/bin/Release/net48 && mono "$runner" Melvinix.Tests.dll -xml /tmp/melvinix-tests.xml)
rc=$?
kill $(cat stubs/.pids) 2>/dev/null; rm -f stubs/.pids
python3 - <<'PY'
import xml.etree.ElementTree as ET
try:
    a = ET.parse('/tmp/melvinix-tests.xml').getroot().find('assembly')
    print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
except Exception:
    print("0 passed, 1 failed")
PY
exit $rc
