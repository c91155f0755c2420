# Stand-in for the Windows Appx module's Add-AppxPackage, autoloaded from PSModulePath. It refuses
# a path that is not an existing non-empty file, as a deployment error, and otherwise records the
# deployment in $env:WINDOWS_HOST_STATE/appx-deployments.log.
function Add-AppxPackage {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true)][string] $Path,
        [switch] $ForceApplicationShutdown
    )
    $item = Get-Item -LiteralPath $Path -ErrorAction SilentlyContinue
    if ($null -eq $item -or $item.PSIsContainer -or $item.Length -eq 0) {
        throw "Deployment failed with HRESULT: 0x80073CF0, Package could not be opened: $Path"
    }
    Add-Content -LiteralPath (Join-Path $env:WINDOWS_HOST_STATE 'appx-deployments.log') -Value "$($item.FullName) ForceApplicationShutdown=$($ForceApplicationShutdown.IsPresent)"
}
