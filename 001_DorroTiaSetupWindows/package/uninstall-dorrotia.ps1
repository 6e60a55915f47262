# Uninstalls DorroTia. It lies beside DorroTia.Setup.exe in <version>\setup and runs in three ways:
#   -VersionRoot <version>                  the uninstall entry: copies this setup folder to a
#                                           temporary stage and starts the copied window there
#                                           with --uninstall-root, so the installed files can go;
#   -SetupWorker -VersionRoot -InstallLogPath [-StartupLinkPath]
#                                           the window, elevated: removes the service, the capture
#                                           driver, the files and the entries, and appends
#                                           SETUP_PROGRESS=<percent>|<stage> and UNINSTALL_ERROR=
#                                           lines; exit 0 done, 3010 restart first, other failed;
#   -CleanupProcessId <pid>                 the window, once closed: waits for it to exit and
#                                           removes the temporary stage.
# Personal settings, sign-in data and reports (user and ProgramData folders) are kept.
param(
    [string]$VersionRoot,
    [string]$InstallLogPath,
    [switch]$SetupWorker,
    [string]$StartupLinkPath,
    [int]$CleanupProcessId = 0
)
Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'
$ServiceName = 'DorroTia Client Service'
$DriverName = 'WinDivert'
$UninstallKey = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DorroTia'
$StagePrefix = 'DorroTiaUninstall-'
$Utf8 = New-Object System.Text.UTF8Encoding $false

function Write-SetupLog([string]$Line) {
    if ($InstallLogPath) { [IO.File]::AppendAllText($InstallLogPath, $Line + "`r`n", $Utf8) }
}

function Set-Stage([int]$Percent, [string]$Stage) { Write-SetupLog "SETUP_PROGRESS=$Percent|$Stage" }

function Test-Below([string]$Root, [string]$Path) {
    return $Path -and $Path.StartsWith($Root.TrimEnd('\') + '\', [StringComparison]::OrdinalIgnoreCase)
}

# A shortcut is removed only when it starts this installation's client.
function Remove-OwnedShortcut([string]$Path, [string]$Client) {
    if (-not $Path -or -not (Test-Path -LiteralPath $Path -PathType Leaf)) { return }
    $shell = New-Object -ComObject WScript.Shell
    if ([string]::Equals($shell.CreateShortcut($Path).TargetPath, $Client, [StringComparison]::OrdinalIgnoreCase)) {
        Remove-Item -LiteralPath $Path -Force
    }
}

# Stops and deletes a service or driver; true when Windows keeps it until a restart.
function Remove-ServiceEntry([string]$Name) {
    & sc.exe query $Name | Out-Null
    if ($LASTEXITCODE -eq 1060) { return $false }
    & sc.exe stop $Name | Out-Null
    for ($i = 0; $i -lt 60; $i++) {
        if ((& sc.exe query $Name | Out-String) -notmatch 'STOP_PENDING') { break }
        Start-Sleep -Seconds 1
    }
    & sc.exe delete $Name | Out-Null
    if ($LASTEXITCODE -ne 0 -and $LASTEXITCODE -ne 1072) { throw "Could not remove $Name (sc.exe exit code $LASTEXITCODE)." }
    & sc.exe query $Name | Out-Null
    return $LASTEXITCODE -ne 1060
}

if ($CleanupProcessId -gt 0) {
    $stage = $PSScriptRoot.TrimEnd('\')
    Wait-Process -Id $CleanupProcessId -Timeout 600 -ErrorAction SilentlyContinue
    if ((Split-Path -Leaf $stage).StartsWith($StagePrefix) -and
        [string]::Equals((Split-Path -Parent $stage), [IO.Path]::GetTempPath().TrimEnd('\'), [StringComparison]::OrdinalIgnoreCase)) {
        Remove-Item -LiteralPath $stage -Recurse -Force -ErrorAction SilentlyContinue
    }
    exit 0
}

if (-not $SetupWorker) {
    $stage = Join-Path ([IO.Path]::GetTempPath()) ($StagePrefix + [guid]::NewGuid().ToString('N'))
    $null = New-Item -ItemType Directory -Path $stage
    Copy-Item -Path (Join-Path $PSScriptRoot '*') -Destination $stage -Recurse
    Start-Process -FilePath (Join-Path $stage 'DorroTia.Setup.exe') -ArgumentList @('--uninstall-root', "`"$VersionRoot`"") -WorkingDirectory $stage
    exit 0
}

try {
    Set-Stage 10 'uninstall-service'
    $version = [IO.Path]::GetFullPath($VersionRoot).TrimEnd('\')
    $root = Split-Path -Parent $version
    $record = Join-Path $root 'current.txt'
    if (-not (Test-Path -LiteralPath $record) -or
        -not [string]::Equals([IO.Path]::GetFullPath([IO.File]::ReadAllText($record).Trim()).TrimEnd('\'), $version, [StringComparison]::OrdinalIgnoreCase)) {
        throw "$version is not the current DorroTia installation; nothing was removed."
    }
    $client = Join-Path $version 'client\DorroTia.exe'
    if (Get-Process -Name 'DorroTia' -ErrorAction SilentlyContinue | Where-Object { Test-Below $version $_.Path }) {
        throw 'Exit DorroTia from the system tray, then retry the uninstall.'
    }
    $restart = Remove-ServiceEntry $ServiceName
    # The service process may outlive its stop report briefly; its files stay locked until then.
    for ($i = 0; $i -lt 30; $i++) {
        if (-not (Get-Process -ErrorAction SilentlyContinue | Where-Object { Test-Below $version $_.Path })) { break }
        Start-Sleep -Seconds 1
    }

    Set-Stage 40 'uninstall-driver'
    if (Remove-ServiceEntry $DriverName) { $restart = $true }
    # What Windows removes only at restart must be gone before the files: the uninstall entry and
    # this script stay so that the uninstall can be run again after the restart.
    if ($restart) { exit 3010 }

    Set-Stage 70 'uninstall-files'
    Remove-OwnedShortcut (Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'DorroTia.lnk') $client
    Remove-OwnedShortcut $StartupLinkPath $client
    Remove-Item -LiteralPath $version -Recurse -Force
    Remove-Item -LiteralPath $record -Force
    $location = Get-ItemPropertyValue -Path $UninstallKey -Name InstallLocation -ErrorAction SilentlyContinue
    if ([string]::Equals([string]$location, $version, [StringComparison]::OrdinalIgnoreCase)) {
        Remove-Item -Path $UninstallKey -Recurse -Force
    }
    # Directory.Delete refuses a folder that is not empty, so anything else in the root stays.
    try { [IO.Directory]::Delete($root) } catch { }
    exit 0
}
catch {
    Write-SetupLog "UNINSTALL_ERROR=$($_.Exception.Message)"
    exit 1
}
