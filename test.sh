#!/usr/bin/env bash
# Builds the whole solution and the native stand-ins, then runs every test. Meant for a clean
# checkout on Debian as root: it installs Mono and nginx when they are missing and trusts the
# stand-in update server's certificate for Mono.
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v nginx >/dev/null || need+=(nginx)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# Stand-ins for the Windows DLLs the Core calls (wintrust.dll, iphlpapi.dll).
mkdir -p stubs/native/out
gcc -shared -fPIC -O2 -o stubs/native/out/libwintrust.so stubs/native/wintrust.c
gcc -shared -fPIC -O2 -o stubs/native/out/libiphlpapi.so stubs/native/iphlpapi.c

cert-sync --user stubs/server/localhost.crt >/dev/null

dotnet build PeldeVo.sln -nologo -v q

export MONO_IOMAP=all
export LD_LIBRARY_PATH="$PWD/stubs/native/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs:$PATH"
dotnet test tests/PeldeVo.Core.Tests/PeldeVo.Core.Tests.csproj --no-build -nologo
