#!/usr/bin/env bash
# Builds the solution and runs every test project under tests/.
# net10.0 tests run with `dotnet test`; net48 tests (Windows Forms) run under Mono with
# xunit's console runner inside xvfb-run. Ends with one line: "N passed, N failed".
set -u
cd "$(dirname "$0")"
passed=0; failed=0
results=$(mktemp -d)

if ! dotnet build Cupper.sln -nologo -v q; then
    echo "build failed"
    echo "0 passed, 1 failed"
    exit 1
fi

# Local mail servers (dovecot IMAP/POP3, aiosmtpd SMTP) for the mail tests.
if [ -x tests/servers.sh ]; then
    if env_lines=$(tests/servers.sh start); then
        eval "$env_lines"
        trap 'tests/servers.sh stop >/dev/null 2>&1' EXIT
    else
        echo "tests/servers.sh start failed"
        failed=$((failed + 1))
    fi
fi

for proj in tests/*/*.csproj; do
    name=$(basename "$proj" .csproj)
    log="$results/$name.log"
    if grep -q '<TargetFramework>net48</TargetFramework>' "$proj"; then
        dll="$(dirname "$proj")/bin/Debug/net48/$name.dll"
        runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net48/xunit.console.exe 2>/dev/null | tail -n 1)
        MONO_IOMAP=all xvfb-run -a mono "$runner" "$dll" -parallel none 2>&1 | tee "$log"
        summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -n 1)
        if [ -n "$summary" ]; then
            read -r t e f s <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
            passed=$((passed + t - e - f - s)); failed=$((failed + e + f))
        else
            failed=$((failed + 1))
        fi
    else
        dotnet test "$proj" --no-build -nologo 2>&1 | tee "$log"
        summary=$(grep -oE 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1)
        if [ -n "$summary" ]; then
            read -r f p <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
            passed=$((passed + p)); failed=$((failed + f))
        else
            failed=$((failed + 1))
        fi
    fi
done

rm -rf "$results"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
