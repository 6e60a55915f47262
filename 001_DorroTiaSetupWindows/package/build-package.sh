#!/usr/bin/env bash
# Builds a DorroTia installer package (layout in the README, "Installer package"): publishes the
# client (002) with the DisplayPreview helper (005) beside it, the service (007) and the setup
# window (001) for win-x64, self-contained, writes the public deployment (server.json and
# deployment.json) and builds the setup window with BuildInfo.json carrying deployment.json's hash.
# The service's native parts come from the --native folder, in the layout the service loads them from.
#   build-package.sh --origin https://control.example/ --native <folder> [--certificate ca.pem]
#                    [--version 1.2.3] [--rules <folder of rule .json files>] [--out <folder>]
# Runs with bash and the .NET SDK, on Linux or on Windows (Git Bash).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
repo="$(cd "$here/../.." && pwd)"
origin="" natives="" certificate="" version="0.0.0-dev" rules="" out="$repo/artifacts/package"
while [ $# -gt 0 ]; do
  case "$1" in
    --origin) origin="$2" ;;
    --native) natives="$2" ;;
    --certificate) certificate="$2" ;;
    --version) version="$2" ;;
    --rules) rules="$2" ;;
    --out) out="$2" ;;
    *) echo "unknown argument: $1" >&2; exit 2 ;;
  esac
  shift 2
done
[[ "$origin" =~ ^https?://[^\"\\[:space:]]+$ ]] || { echo "--origin https://host[:port]/ is required" >&2; exit 2; }
[ -n "$natives" ] || { echo "--native <folder of the service's native parts> is required" >&2; exit 2; }
[[ "$version" =~ ^[0-9A-Za-z.+-]+$ ]] || { echo "--version must be a plain folder name" >&2; exit 2; }
# dotnet on Windows takes Windows paths; under Git Bash cygpath gives them.
native() { if command -v cygpath >/dev/null; then cygpath -m "$1"; else printf '%s' "$1"; fi; }
source_commit="$(git -C "$repo" rev-parse HEAD 2>/dev/null || echo unknown)"

rm -rf "$out"
deployment="$out/setup/deployment"
mkdir -p "$deployment" "$out/payload/service/tools/presentmon"
for part in WinDivert.dll WinDivert64.sys boringtun.dll tools/presentmon/PresentMon.exe; do
  cp "$natives/$part" "$out/payload/service/$part"
done
certificate_json=""
if [ -n "$certificate" ]; then
  cp "$certificate" "$deployment/ca.pem"
  certificate_json=',"CertificateFile":"ca.pem"'
fi
printf '{"Origin":"%s"%s}' "$origin" "$certificate_json" > "$deployment/server.json"
# The manifest lists each account file with its SHA-256, which setup checks.
files="" separator=""
for name in server.json ${certificate:+ca.pem}; do
  files+="$separator\"$name\":\"$(sha256sum "$deployment/$name" | cut -d' ' -f1)\"" separator=","
done
printf '{"origin":"%s","version":"%s","files":{%s}}' "$origin" "$version" "$files" > "$deployment/deployment.json"

publish() {
  dotnet publish "$(native "$repo/$1")" -c Release -r win-x64 --self-contained true -p:DebugType=none \
    -o "$(native "$2")" "${@:3}"
}
publish 002_DorroTiaClient "$out/payload/client"
publish 005_DorroTiaDisplayPreview "$out/payload/client"
publish 007_DorroTiaClientService "$out/payload/service"
if [ -n "$rules" ]; then
  mkdir -p "$out/rules"
  cp "$rules"/*.json "$out/rules/"
fi

cp "$here/install-dorrotia.ps1" "$out/"
printf '{"version":"%s","source":"%s","serverConfigured":true}' "$version" "$source_commit" > "$out/manifest.json"
cp "$here/uninstall-dorrotia.ps1" "$out/setup/"
setup_window() {
  publish 001_DorroTiaSetupWindows "$out/setup" -p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true \
    -p:SetupDeploymentDirectory="$(native "$deployment")" -p:SetupPackageVersion="$version" \
    -p:SetupSourceCommit="$source_commit" -p:SetupRequiredDiskBytes="$1"
}
# The space the window asks for counts both folders the script copies, payload and setup; the
# window is built once to measure setup, then again carrying the figure.
setup_window 0
setup_window "$(du -scb "$out/payload" "$out/setup" | tail -n 1 | cut -f1)"
echo "package: $out (start setup/DorroTia.Setup.exe on Windows)"
