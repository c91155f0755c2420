#!/usr/bin/env bash
# Stand-in for the Windows host of the setup program: runs COMMAND... under Mono's view of a
# Windows machine, with
# - kernel32's GetNativeSystemInfo from stubs/kernel32, loaded with LD_PRELOAD;
# - PowerShell 7.6.10 (the NuGet tool) as System32\WindowsPowerShell\v1.0\powershell.exe in the
#   working folder, where Mono looks for the relative path that PowerShellPath() yields;
# - the Add-AppxPackage module of stubs/powershell on PSModulePath;
# - the explorer.exe of stubs/bin on PATH.
# Records land in $WINDOWS_HOST_STATE (.host/state). Usage: stubs/windows-host.sh COMMAND...
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
host="$root/.host"
mkdir -p "$host/state" "$host/System32/WindowsPowerShell/v1.0"

if [ ! -x "$root/.tools/pwsh/pwsh" ]; then
  dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools/pwsh" >/dev/null
fi
ln -sfn "$root/.tools/pwsh/pwsh" "$host/System32/WindowsPowerShell/v1.0/powershell.exe"
ln -sfn "$root/.tools/pwsh/pwsh" "$host/System32\\WindowsPowerShell\\v1.0\\powershell.exe"

if [ ! -f "$host/libkernel32.so" ] || [ "$root/stubs/kernel32/GetNativeSystemInfo.c" -nt "$host/libkernel32.so" ]; then
  gcc -shared -fPIC -O2 -o "$host/libkernel32.so" "$root/stubs/kernel32/GetNativeSystemInfo.c"
fi

export WINDOWS_HOST_STATE="$host/state"
export PSModulePath="$root/stubs/powershell${PSModulePath:+:$PSModulePath}"
export PATH="$root/stubs/bin:$PATH"
export LD_PRELOAD="$host/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}"
cd "$host"
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a "$@"
fi
exec "$@"
