#!/usr/bin/env bash
# Builds the setup program and starts its window on the Windows host stand-ins (stubs/windows-host.sh).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/001_part/src/Setup.csproj" -nologo -v quiet
exec "$root/stubs/windows-host.sh" mono "$root/001_part/src/bin/Debug/net48/Setup.exe"
