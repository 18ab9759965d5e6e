#!/usr/bin/env bash
# Builds OnBuild, then runs its two jobs through the built OnBuild.exe under Mono.
cd "$(dirname "$0")/.." && dotnet build src/OnBuild -c Release -v q -nologo || exit 1
exe=$PWD/src/OnBuild/bin/Release/net48/OnBuild.exe
tmp=$(mktemp -d) && trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0
check() { if [ "$2" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }

# PreBuild keeps only the includes whose file exists under the project
mkdir -p "$tmp/p/Workspace/Assembly" "$tmp/p/lib" && touch "$tmp/p/a.h" "$tmp/p/lib/b.h"
printf '#include "a.h"\n  #  include <lib/b.h>\n#include "gone.h"\nint x;\n' > "$tmp/p/Workspace/Assembly/Includes.h"
timeout 60 mono "$exe" PreBuild "$tmp/p"
printf '#include "a.h"\n  #  include <lib/b.h>' | cmp - "$tmp/p/Workspace/Assembly/Includes.h"
check "PreBuild rewrites Includes.h" $?

# A missing Includes.h shows a message box, then exits 0 having written nothing
mkdir "$tmp/q"
Xvfb :57 -nolisten tcp & xvfb=$!
export DISPLAY=:57
for i in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.1; done
timeout 60 mono "$exe" PreBuild "$tmp/q" & app=$!
timeout 30 xdotool search --sync --onlyvisible --name '^OK$' >/dev/null && xdotool key Return; shown=$?
wait $app; rc=$?
kill $xvfb
[ $shown = 0 ] && [ $rc = 0 ] && [ -z "$(ls -A "$tmp/q")" ]
check "missing Includes.h shows a message box" $?

echo "$passed passed, $failed failed"
[ $failed = 0 ]
