#!/usr/bin/env bash
# Builds the solution (and the native Win32 stand-in); `build.sh test` also runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Jalvivik.sln -nologo -v:q
# native stand-ins (stubs/): Win32 calls and the tune-up engine, mapped for Mono in Jalvivik.Core.dll.config
gcc -shared -fPIC -O2 -o bin/libwin32stub.so stubs/win32/win32.c
gcc -shared -fPIC -O2 -o bin/libtuneupstub.so stubs/tuneup/tuneup.c
mkdir -p bin/AntiVirus && gcc -O2 -o bin/AntiVirus/cawsc2.exe stubs/cawsc2/cawsc2.c
cp bin/*.so tests/Jalvivik.Tests/bin/ && mkdir -p tests/Jalvivik.Tests/bin/AntiVirus && cp bin/AntiVirus/cawsc2.exe tests/Jalvivik.Tests/bin/AntiVirus/
if [ "${1:-}" = "test" ]; then
  mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/Jalvivik.Tests/bin/Jalvivik.Tests.dll -parallel none -noshadow -xml tests/Jalvivik.Tests/bin/results.xml
  python3 -c "import xml.etree.ElementTree as E; a=E.parse('tests/Jalvivik.Tests/bin/results.xml').getroot().find('assembly'); print('tests: %s passed, %s failed' % (a.get('passed'), int(a.get('failed'))+int(a.get('errors'))))"
fi
