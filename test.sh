#!/bin/bash
# Builds, then runs each job under mono.
cd "$(dirname "$0")"
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
dotnet build src || exit 1
export PATH="$PWD/.tools:$PATH" PSModulePath="$PWD/stubs"
bin=$(mktemp -d)
trap 'rm -rf "$bin"' EXIT
cp -r src/bin/Debug/net48/. "$bin" && chmod -R a+rX "$bin"
run="mono $bin/ClusPowerShell.exe"
passed=0 failed=0

# check EXIT_CODE OUTPUT_PATTERN COMMAND...
check() {
    out=$("${@:3}" 2>&1)
    code=$?
    if [ "$code" = "$1" ] && [[ "$out" == $2 ]]; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAIL: ${*:3}: exit $code, output: $out"
    fi
}

check 0 $'one\n'"$(uname -n)" $run '"one"; ""; Get-ClusterNode'
check 1 "*administrator*" setpriv --reuid=65534 --regid=65534 --clear-groups $run '"loaded"'
check 2 "Usage:*" $run
check 3 "*not found*" $run '$ErrorActionPreference = "Stop"; Get-ClusterResource'
check 3 "one*not found*" $run '"one"; Get-ClusterResource'
check 99 "*boom*" $run 'throw "boom"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
