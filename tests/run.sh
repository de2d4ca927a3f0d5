#!/usr/bin/env bash
# Baut alles und fuehrt alle Tests aus (unter Xvfb, falls kein DISPLAY gesetzt ist).
# Letzte Zeile: "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
mkdir -p stubs/SerialLine/bin
gcc -shared -fPIC -o stubs/SerialLine/bin/ptyioctl.so stubs/SerialLine/ptyioctl.c -ldl || { echo "0 passed, 1 failed"; exit 1; }
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cmd=(env LD_PRELOAD="$PWD/stubs/SerialLine/bin/ptyioctl.so" mono "$runner" tests/bin/Debug/Tests.dll -noshadow -parallel none -xml /tmp/kwl-tests.xml)
if [ -z "${DISPLAY:-}" ]; then cmd=(xvfb-run -a -s "-screen 0 1280x1024x24" "${cmd[@]}"); fi
"${cmd[@]}"
rc=$?
passed=$(grep -o 'passed="[0-9]*"' /tmp/kwl-tests.xml 2>/dev/null | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' /tmp/kwl-tests.xml 2>/dev/null | head -1 | tr -dc 0-9)
echo "${passed:-0} passed, ${failed:-1} failed"
exit $rc
