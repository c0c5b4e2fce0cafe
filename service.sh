#!/usr/bin/env bash
# Starts the service as the server would, Program.Main under mono-service, after writing the
# settings that point it at this machine into a Mono registry of its own (run/registry): the
# output folder, the address beacons are exchanged on, and a server identity (WMI is absent).
# Application folders go under run/folders.   Usage: ./service.sh [OUTPUT_DIR] [BEACON_ADDRESS]
set -eu
cd "$(dirname "$0")"
out=$(realpath -m "${1:-run/recordings}")
beacon=${2:-127.0.0.1}
mkdir -p run/registry run/folders "$out"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/run/registry" HOMESERVER_FOLDERS="$PWD/run/folders"
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload\");
k.SetValue(\"OutputDir\", \"$out\"); k.SetValue(\"BeaconAddress\", \"$beacon\");
if (k.GetValue(\"TivoIdentString\") == null) k.SetValue(\"TivoIdentString\", Guid.NewGuid().ToString(\"B\"));"
exec mono-service --no-daemon -l:run/service.lock bin/TivoOffloadService/TivoOffloadService.exe
