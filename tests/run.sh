#!/bin/bash
# Builds difxAppForms, then runs it as a user does in folders of .inf files written here.
root=$(cd "$(dirname "$0")/.." && pwd)
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a bash "$root/tests/run.sh"
fi
dotnet build "$root/difxAppForms.csproj" || { echo "0 passed, 1 failed"; exit 1; }
exe=$root/bin/Debug/net48/difxAppForms.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0
failed=0

check() # name, then the command that must succeed
{
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1" >&2; fi
} # check

run() # folder, then the program's arguments
{
    (cd "$1" && timeout 60 mono "$exe" "${@:2}" 2>/dev/null)
} # run

result_after() # report, inf file, expected result pattern
{
    grep -A1 -F "Calling DriverPackagePreinstall($2, flags)" <<<"$1" | tail -n 1 | grep -qx "DriverPackagePreinstall result was $3"
} # result_after

events_first() # report
{
    local last_event setting
    last_event=$(grep -nE '^(SUCCESS|INFO|WARNING|ERROR): ' <<<"$1" | tail -n 1 | cut -d: -f1)
    setting=$(grep -nx 'Setting log callback' <<<"$1" | cut -d: -f1)
    [ -n "$last_event" ] && [ -n "$setting" ] && [ "$last_event" -lt "$setting" ]
} # events_first

mkdir "$work/infs" "$work/empty" "$work/alone"
printf '[Version]\r\nSignature="$Windows NT$"\r\nClass=Net\r\n' > "$work/infs/a.inf"
printf '; old driver\n\n[version]\n  signature = $CHICAGO$ ; quotes are optional\n' > "$work/infs/b.inf"
printf '[Strings]\nSignature="$Windows NT$"\n' > "$work/infs/c.inf"

out=$(run "$work/infs")
check "console: valid INF a gives 0" result_after "$out" "$work/infs/a.inf" 0
check "console: valid INF b gives 0" result_after "$out" "$work/infs/b.inf" 0
check "console: INF without [Version] Signature fails, loop goes on" result_after "$out" "$work/infs/c.inf" '[1-9][0-9]*'
check "console: log events before the report" events_first "$out"
check "console: Exit ends the report" test "$(tail -n 1 <<<"$out")" = Exit
check "console: empty folder" test "$(run "$work/empty")" = $'Setting log callback\nExit'

(cd "$work/infs" && timeout 60 mono "$exe" /annoying > "$work/annoying.out" 2>/dev/null) &
box=$!
check "/annoying: message box shown" timeout 30 xdotool search --sync --onlyvisible --name '^OK$' > /dev/null
for try in $(seq 20); do
    kill -0 $box 2>/dev/null || break
    xdotool key Return
    sleep 1
done
check "/annoying: program ends after OK" wait $box
check "/annoying: log events on the console" grep -q '^SUCCESS: ' "$work/annoying.out"
check "/annoying: report not on the console" bash -c "! grep -q 'Setting log callback' '$work/annoying.out'"
check "/Annoying: console report" test "$(run "$work/infs" /Annoying | tail -n 1)" = Exit

cp "$exe" "$work/alone"
exe=$work/alone/difxAppForms.exe
check "error path: partial report and exception" test "$(run "$work/alone" | head -n 2)" = $'Setting log callback\nException caught'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
