# Installs DorroTia from the package this script sits in (see package/README in the repository
# README, "Installer package"). DorroTia.Setup.exe in the package's setup folder starts it elevated
# with -SetupWorker and follows the lines it appends to -InstallLogPath:
#   SETUP_PROGRESS=<percent above the window's 35>|<stage>   SETUP_ERROR=<text>   SETUP_DESKTOP_WARNING=<text>
# Exit code 0 means installed; any other code means nothing of this run is left behind.
# Windows PowerShell 5.1 runs on .NET Framework and cannot load the net10.0 DorroTia.Setup.Core,
# so the public deployment checks of its PublicDeployment.Stage are made here the same way.
param(
    [switch]$SetupWorker,
    [string]$InstallLogPath,
    [string]$InstallationRoot,
    [switch]$NoDesktopShortcut,
    [string]$DeploymentManifest,
    [string]$DeploymentSha256
)
Set-StrictMode -Version 2
$ErrorActionPreference = 'Stop'
$ServiceName = 'DorroTia Client Service'
$UninstallKey = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DorroTia'
$Utf8 = New-Object System.Text.UTF8Encoding $false

function Write-SetupLog([string]$Line) {
    if ($InstallLogPath) { [IO.File]::AppendAllText($InstallLogPath, $Line + "`r`n", $Utf8) }
}

function Set-Stage([int]$Percent, [string]$Stage) { Write-SetupLog "SETUP_PROGRESS=$Percent|$Stage" }

function Test-Below([string]$Root, [string]$Path) {
    return $Path.StartsWith($Root.TrimEnd('\') + '\', [StringComparison]::OrdinalIgnoreCase)
}

# Only SYSTEM and Administrators may change what the LocalSystem service runs and reads (the
# service refuses a server.json that others can write); Users may read and run it.
function Protect-Folder([string]$Path) {
    & icacls.exe $Path /inheritance:r /grant:r '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-32-545:(OI)(CI)RX' | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "Could not set the permissions of $Path (icacls exit code $LASTEXITCODE)." }
}

$created = @{ Root = $null; Version = $null; Rules = $null; Service = $false; Shortcut = $null; Registry = $false }
try {
    if (-not $InstallLogPath -or -not $InstallationRoot -or -not $DeploymentManifest) {
        throw 'Usage: install-dorrotia.ps1 -SetupWorker -InstallLogPath <log> -InstallationRoot <folder> [-NoDesktopShortcut] -DeploymentManifest <deployment.json> -DeploymentSha256 <hex>'
    }
    $package = $PSScriptRoot

    Set-Stage 38 'package'
    $manifestPath = [IO.Path]::GetFullPath($DeploymentManifest)
    $deployment = Split-Path -Parent $manifestPath
    $actual = (Get-FileHash -Algorithm SHA256 -LiteralPath $manifestPath).Hash
    if ($DeploymentSha256 -and $actual -ne $DeploymentSha256.Trim()) {
        throw 'The public deployment manifest does not match the expected SHA-256.'
    }
    # The manifest lists each account file with its SHA-256 (Get-FileHash and -ne ignore case).
    $listed = (ConvertFrom-Json ([IO.File]::ReadAllText($manifestPath))).PSObject.Properties['files']
    function Assert-Listed([string]$Name) {
        $sha256 = if ($listed -and $listed.Value) { $listed.Value.PSObject.Properties[$Name] } else { $null }
        if (-not $sha256 -or $sha256.Value -ne (Get-FileHash -Algorithm SHA256 -LiteralPath (Join-Path $deployment $Name)).Hash) {
            throw "The public deployment file $Name does not match its manifest."
        }
    }
    Assert-Listed 'server.json'
    $server = ConvertFrom-Json ([IO.File]::ReadAllText((Join-Path $deployment 'server.json')))
    $accountFiles = @('server.json')
    $certificate = $server.PSObject.Properties['CertificateFile']
    if ($certificate -and $certificate.Value) {
        Assert-Listed $certificate.Value
        $pem = [IO.File]::ReadAllText((Join-Path $deployment $certificate.Value))
        $base64 = [regex]::Match($pem, '-----BEGIN CERTIFICATE-----([A-Za-z0-9+/=\s]+)-----END CERTIFICATE-----').Groups[1].Value
        $null = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2 (, [Convert]::FromBase64String(($base64 -replace '\s', '')))
        $accountFiles += $certificate.Value
    }
    $version = (ConvertFrom-Json ([IO.File]::ReadAllText((Join-Path $package 'manifest.json')))).version
    if (-not $version -or $version -match '[\\/:*?"<>|]' -or $version -match '^\.+$') {
        throw "The package manifest names no usable version ('$version')."
    }
    foreach ($required in 'payload\client\DorroTia.exe', 'payload\service\DorroTia.Client.Service.exe',
        'setup\DorroTia.Setup.exe', 'setup\uninstall-dorrotia.ps1') {
        if (-not (Test-Path -LiteralPath (Join-Path $package $required) -PathType Leaf)) {
            throw "The installation package is incomplete: $required is missing."
        }
    }

    Set-Stage 42 'prepare'
    $root = [IO.Path]::GetFullPath($InstallationRoot).TrimEnd('\')
    if (Test-Path -LiteralPath (Join-Path $root 'current.txt')) { throw 'DorroTia is already installed in this folder. Uninstall it first.' }
    if (Get-Service -Name $ServiceName -ErrorAction SilentlyContinue) {
        throw "The Windows service '$ServiceName' already exists. Uninstall DorroTia first."
    }
    if (-not (Test-Path -LiteralPath $root)) {
        $null = New-Item -ItemType Directory -Path $root
        $created.Root = $root
        Protect-Folder $root
    }
    $versionRoot = Join-Path $root $version
    if (Test-Path -LiteralPath $versionRoot) { throw "The folder $versionRoot already exists. Remove it or choose another location." }
    $null = New-Item -ItemType Directory -Path $versionRoot
    $created.Version = $versionRoot
    Protect-Folder $versionRoot

    Set-Stage 46 'copy'
    Copy-Item -Path (Join-Path $package 'payload\*') -Destination $versionRoot -Recurse
    $setup = New-Item -ItemType Directory -Path (Join-Path $versionRoot 'setup')
    Get-ChildItem -LiteralPath (Join-Path $package 'setup') | Where-Object { $_.Name -ne 'deployment' } |
        Copy-Item -Destination $setup.FullName -Recurse

    # The deployment files go beside the client and the service, never over an existing file and
    # never outside their folder; the manifest comes last.
    Set-Stage 50 'configure'
    foreach ($part in 'client', 'service') {
        $destination = Join-Path $versionRoot $part
        foreach ($name in $accountFiles + 'deployment.json') {
            $target = [IO.Path]::GetFullPath((Join-Path $destination $name))
            if (-not (Test-Below $destination $target)) { throw 'Public deployment copy leaves its destination.' }
            if (Test-Path -LiteralPath $target) { throw "Public deployment destination $target already exists." }
            $null = New-Item -ItemType Directory -Path (Split-Path -Parent $target) -Force
            Copy-Item -LiteralPath ([IO.Path]::GetFullPath((Join-Path $deployment $name))) -Destination $target
        }
    }

    # Files made by an elevated administrator belong to that account; the service accepts
    # server.json only from SYSTEM, Administrators or TrustedInstaller.
    & icacls.exe $versionRoot /setowner '*S-1-5-32-544' /T /C /Q | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "Could not set the owner of $versionRoot (icacls exit code $LASTEXITCODE)." }

    # Seed rules are copied only when the service has no rule folder yet, through a staging
    # folder moved into place in one step (as GameRuleStore.SeedIfMissing does).
    Set-Stage 60 'rules'
    $seed = Join-Path $package 'rules'
    $rules = Join-Path $env:ProgramData 'DorroTia\ProcessRules\current'
    if ((Test-Path -LiteralPath $seed) -and -not (Test-Path -LiteralPath $rules)) {
        $staging = $rules + '.initializing-' + [guid]::NewGuid().ToString('N')
        $null = New-Item -ItemType Directory -Path $staging -Force
        Copy-Item -Path (Join-Path $seed '*.json') -Destination $staging
        Move-Item -LiteralPath $staging -Destination $rules
        $created.Rules = $rules
    }

    # New-Service registers an own-process service running as LocalSystem, which the service's
    # privilege check demands; interactive users may also start it (the client does) and query it.
    Set-Stage 70 'service'
    $serviceExe = Join-Path $versionRoot 'service\DorroTia.Client.Service.exe'
    $null = New-Service -Name $ServiceName -DisplayName $ServiceName -BinaryPathName ('"' + $serviceExe + '"') -StartupType Automatic
    $created.Service = $true
    & sc.exe sdset $ServiceName 'D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)' | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "Could not set the permissions of the service (sc.exe exit code $LASTEXITCODE)." }
    Start-Service -Name $ServiceName

    Set-Stage 85 'shortcuts'
    $client = Join-Path $versionRoot 'client\DorroTia.exe'
    if (-not $NoDesktopShortcut) {
        try {
            $shell = New-Object -ComObject WScript.Shell
            $shortcut = $shell.CreateShortcut((Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) 'DorroTia.lnk'))
            $shortcut.TargetPath = $client
            $shortcut.WorkingDirectory = Split-Path -Parent $client
            $shortcut.Save()
            $created.Shortcut = $shortcut.FullName
        }
        catch {
            Write-SetupLog "SETUP_DESKTOP_WARNING=The desktop shortcut was not created: $($_.Exception.Message)"
        }
    }

    # The uninstall entry starts uninstall-dorrotia.ps1 from the installed setup folder; it stages
    # a copy of the setup window and starts it with --uninstall-root.
    Set-Stage 92 'finish'
    $powershell = Join-Path ([Environment]::SystemDirectory) 'WindowsPowerShell\v1.0\powershell.exe'
    $null = New-Item -Path $UninstallKey -Force
    $created.Registry = $true
    $size = (Get-ChildItem -LiteralPath $versionRoot -Recurse -File | Measure-Object -Property Length -Sum).Sum
    $values = @{
        DisplayName = 'DorroTia'; DisplayVersion = $version; InstallLocation = $versionRoot; DisplayIcon = $client
        UninstallString = "`"$powershell`" -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File `"$($setup.FullName)\uninstall-dorrotia.ps1`" -VersionRoot `"$versionRoot`""
    }
    foreach ($name in $values.Keys) { $null = New-ItemProperty -Path $UninstallKey -Name $name -Value $values[$name] -PropertyType String -Force }
    foreach ($name in 'NoModify', 'NoRepair') { $null = New-ItemProperty -Path $UninstallKey -Name $name -Value 1 -PropertyType DWord -Force }
    $null = New-ItemProperty -Path $UninstallKey -Name EstimatedSize -Value ([int]($size / 1KB)) -PropertyType DWord -Force
    # Written last: InstalledDorroTia.Read finds the installation only once everything is in place.
    [IO.File]::WriteAllText((Join-Path $root 'current.txt'), $versionRoot, $Utf8)
    exit 0
}
catch {
    try { Write-SetupLog "SETUP_ERROR=$($_.Exception.Message)" } catch { }
    # Undo what this run made, newest first; a failing step does not stop the others.
    if ($created.Registry) { Remove-Item -Path $UninstallKey -Recurse -Force -ErrorAction SilentlyContinue }
    if ($created.Shortcut) { Remove-Item -LiteralPath $created.Shortcut -Force -ErrorAction SilentlyContinue }
    if ($created.Service) {
        Stop-Service -Name $ServiceName -Force -ErrorAction SilentlyContinue
        & sc.exe delete $ServiceName | Out-Null
    }
    if ($created.Rules) { Remove-Item -LiteralPath $created.Rules -Recurse -Force -ErrorAction SilentlyContinue }
    if ($created.Version) { Remove-Item -LiteralPath $created.Version -Recurse -Force -ErrorAction SilentlyContinue }
    # Directory.Delete refuses a folder that is not empty, so nothing else in the root is lost.
    if ($created.Root) { try { [IO.Directory]::Delete($created.Root) } catch { } }
    exit 1
}
