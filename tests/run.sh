#!/usr/bin/env bash
# Builds everything, then runs each test in a process of its own (Harmony patches and the plug-in's statics are
# process-wide), two at a time, and ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build OriginalRaces.slnx -nologo -v q || exit 1
out=$(mktemp -d)
dotnet test tests --no-build --list-tests -nologo | sed -n 's/^    \([A-Za-z].*\)$/\1/p' > "$out/list"
run_one() {
  if dotnet test tests --no-build -nologo --filter "FullyQualifiedName=$1" > "$2/$1.log" 2>&1; then echo "ok   $1"; touch "$2/$1.pass"
  else echo "FAIL $1"; cat "$2/$1.log"; fi
}
export -f run_one
xargs -P 2 -I{} bash -c 'run_one "$@"' _ {} "$out" < "$out/list"
total=$(wc -l < "$out/list"); passed=$(ls "$out" | grep -c '\.pass$')
echo "$passed passed, $((total - passed)) failed"
[ "$total" -gt 0 ] && [ "$passed" -eq "$total" ]
