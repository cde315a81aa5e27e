#!/usr/bin/env bash
# Start command: builds the updater and the inventory stand-in, serves stubs/updates/ through nginx
# (the update server's stand-in) and runs the updater from run/, where the link /ZENMEZO_Inventory stands for drive C:.
set -e
cd "$(dirname "$0")/.."
root=$PWD
dotnet build src/ForceUpdater.csproj -nologo -v q
dotnet build stubs/Inventory/ZENMEZO_Inventory.csproj -nologo -v q
nginx -p "$root/stubs" -c "$root/stubs/nginx.conf" -e stderr &
nginx_pid=$!
trap 'kill $nginx_pid' EXIT
sleep 1
mkdir -p run
cd run
ln -sfn "$PWD/C:\ZENMEZO_Inventory" /ZENMEZO_Inventory
http_proxy=http://127.0.0.1:8080 mono ../src/bin/Debug/net48/ForceUpdater.exe
