#!/usr/bin/env bash
# Runs the tests on Linux. Wine stands in for Windows, so the registry, msi.dll and shell32 calls run for real.
set -eo pipefail
cd "$(dirname "$0")/.."

if ! command -v wine >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64
fi

rid=win-x64
[ "$(uname -m)" = aarch64 ] && rid=win-arm64
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
dotnet publish tests/InstallerSweeper.Tests -c Release -r "$rid" --self-contained -o "$work/bin"

export WINEPREFIX="$work/prefix" WINEDEBUG=-all
exe="$work/bin/InstallerSweeper.Tests.exe"
# Under Wine a test that fails can leave the runtime to hang or crash in the tests after it, so
# each test runs in a process of its own. Wine can also exit 0 after a crash: only the runner's
# summary line counts as a pass.
passed=0 failed=0
for test in $(wine "$exe" -list tests | tr -d '\r' | grep '^InstallerSweeper\.Tests\.'); do
    if timeout 300 wine "$exe" -noLogo -method "$test" > "$work/out.txt" 2>&1 &&
        grep -Eq 'Total: [1-9][0-9]*, Errors: 0, Failed: 0' "$work/out.txt"; then
        passed=$((passed + 1))
        echo "PASS $test"
    else
        failed=$((failed + 1))
        echo "FAIL $test"
        cat "$work/out.txt"
    fi
done
wineserver -k || true
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
