#!/usr/bin/env bash
# Builds the library, its Win32 stand-in, the tests and the example, then runs the tests under Mono and Xvfb,
# in one AppDomain so that an exception escaping a library thread ends the run as it ends a program.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/DraraTix.TransPort.Tests -nologo -v q
dotnet build example -nologo -v q
out=tests/DraraTix.TransPort.Tests/bin/Debug/net48
rc=0
rm -f "$out/results.xml"
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono "$out/runner/xunit.console.exe" "$out/DraraTix.TransPort.Tests.dll" \
	-noshadow -appdomains denied -parallel none -xml "$out/results.xml" "$@" || rc=$?
[ -f "$out/results.xml" ] && python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print("%s passed, %s failed, %s skipped" % (a.get('passed'), int(a.get('failed')) + int(a.get('errors')), a.get('skipped')))
PY
exit $rc
