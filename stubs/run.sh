#!/usr/bin/env bash
# Starts the service in the foreground on the stand-ins in stubs/: the provisioning backend on
# 127.0.0.1:5180, wireguard.exe and wg.exe under ProgramFiles, sc.exe on the PATH.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/RalriLia.slnx" -nologo -v q
(cd "$root/stubs/ProvisioningBackend" && exec dotnet bin/Debug/net10.0/ProvisioningBackend.dll --urls http://127.0.0.1:5180) &
backend=$!
trap 'kill $backend 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5180) 2>/dev/null; do sleep 0.2; done
cp "$root/stubs/runtime-config.json" "$root/RalriLia.Service/bin/Debug/net10.0/"
export ProgramData="${ProgramData:-$root/.run/ProgramData}" ProgramFiles="$root/stubs" PATH="$root/stubs:$PATH"
dotnet "$root/RalriLia.Service/bin/Debug/net10.0/RalriLia.Service.dll"
