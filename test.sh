#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs every test under Mono.
# Last line: "N passed, N failed".
set -u
cd "$(dirname "$0")"
out="$PWD/out/tests"
dotnet build tests/LayoutAgent.Tests/LayoutAgent.Tests.csproj -nologo -v q -o "$out" || { echo "0 passed, 1 failed"; exit 1; }
gcc -shared -fPIC -o "$out/libole32.so" stubs/ole32/ole32.c || { echo "0 passed, 1 failed"; exit 1; }
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)                      # the tests' own Documents folder and registry
HOME="$home" mono "$runner" "$out/LayoutAgent.Tests.dll" -noappdomain -xml "$out/results.xml" "$@"
code=$?
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
    print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", "0"))))
except Exception:
    print("0 passed, 1 failed")
PY
rm -rf "$home"
exit $code
