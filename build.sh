#!/usr/bin/env bash
# ./build.sh          builds the plug-in, the stand-ins and the tests
# ./build.sh test     builds, then runs the tests under Mono (xunit console runner)
# ./build.sh run      builds, then starts the AutoCAD stand-in with the plug-in loaded
set -euo pipefail
cd "$(dirname "$0")"
ART="${ARTIFACTS:-$PWD/artifacts}"
dotnet build tests/MIVELIA.TKD.Tests/MIVELIA.TKD.Tests.csproj -c Release --artifacts-path "$ART" -nologo -v q
OUT="$ART/bin/MIVELIA.TKD.Tests/release"
export MONO_IOMAP=all
case "${1:-}" in
  test)
    RUNNER=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
    mono "$RUNNER" "$OUT/MIVELIA.TKD.Tests.dll" -noshadow -parallel none -noappdomain ${XUNIT_ARGS:-} ;;
  run)
    mono "$OUT/acad.exe" "$OUT/MIVELIA.TKD.dll" ;;
esac
