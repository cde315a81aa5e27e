#!/usr/bin/env bash
# End-to-end tests: the built updater runs under Mono as a user would, against nginx (stubs/nginx.conf)
# serving a temporary updates/ folder that each case lays out.
set -u
cd "$(dirname "$0")/.."
root=$PWD
dotnet build src/ForceUpdater.csproj -nologo -v q > /dev/null || exit 1
dotnet build stubs/Inventory/ZENMEZO_Inventory.csproj -nologo -v q > /dev/null || exit 1
stub=$root/stubs/updates/ZENMEZO/ZENMEZO_Inventory.exe
tmp=$(mktemp -d)
srv=$tmp/updates/ZENMEZO
app="$tmp/work/C:\ZENMEZO_Inventory"
mkdir -p "$srv"
nginx -p "$tmp" -c "$root/stubs/nginx.conf" -e stderr &
nginx_pid=$!
trap 'kill $nginx_pid; rm -rf "$tmp"' EXIT
sleep 1

# new_case COMPRESSION FILE_ENTRIES: empties the served folder, the working directory and HOME, and writes update.xml
new_case() {
    rm -rf "$srv" "$tmp/work" "$tmp/home"
    mkdir -p "$srv/docs" "$tmp/work" "$tmp/home/Desktop"
    echo "<Update><FileCompression>$1</FileCompression>$2</Update>" > "$srv/update.xml"
}

# update: runs the updater from the working directory, where /ZENMEZO_Inventory stands for drive C:; its output goes to $out
update() {
    ln -sfn "$app" /ZENMEZO_Inventory
    out=$(cd "$tmp/work" && HOME=$tmp/home http_proxy=http://127.0.0.1:8080 mono "$root/src/bin/Debug/net48/ForceUpdater.exe" < /dev/null 2>&1)
}

has() { grep -qF -- "$1" <<< "$out"; }

test_update() {
    new_case false '<File Name="ZENMEZO_Inventory.exe" ServerPath="" InstallPath="%AppPath%" /><File Name="readme.txt" ServerPath="/docs" InstallPath="%AppPath%" />'
    cp "$stub" "$srv/"
    echo "served text" > "$srv/docs/readme.txt"
    update
    cmp "$srv/ZENMEZO_Inventory.exe" "$app/ZENMEZO_Inventory.exe" && cmp "$srv/docs/readme.txt" "$app/readme.txt" &&
        has "Creating desktop shortcut..." && has "Update completed successfully!" && has "ZENMEZO_Inventory started from $app/"
}

test_compressed_update() {
    new_case True '<File Name="ZENMEZO_Inventory.exe" ServerPath="" InstallPath="%AppPath%" /><File Name="readme.txt" ServerPath="/docs" InstallPath="%AppPath%" />'
    gzip -c "$stub" > "$srv/ZENMEZO_Inventory.exe.zip"
    echo "served text" > "$tmp/readme.txt"
    gzip -c "$tmp/readme.txt" > "$srv/docs/readme.txt.zip"
    update
    cmp "$stub" "$app/ZENMEZO_Inventory.exe" && cmp "$tmp/readme.txt" "$app/readme.txt" && [ -z "$(find "$app" -name '*.zip')" ]
}

test_closes_running_program() {
    new_case false ''
    cp /bin/sleep "$tmp/ZENMEZO_Inventory"
    "$tmp/ZENMEZO_Inventory" 60 &
    local pid=$!
    update
    kill $pid 2> /dev/null
    wait $pid
    [ $? -eq 137 ] # ended by the updater's SIGKILL, not by the TERM above
}

test_manifest_rules() {
    new_case false '<File Name="" ServerPath="" InstallPath="%AppPath%" /><File Name="other.txt" ServerPath="" InstallPath="%AppPath%\..\Other" /><File Name="readme.txt" ServerPath="/docs" InstallPath="%AppPath%" />'
    echo "other" > "$srv/other.txt"
    echo "served text" > "$srv/docs/readme.txt"
    touch "$tmp/home/Desktop/ZENMEZO_Inventory.lnk"
    update
    ! has "[1/3]" && has "Skipping other.txt: target is outside" && [ -z "$(find "$tmp/work" -name other.txt)" ] &&
        cmp "$srv/docs/readme.txt" "$app/readme.txt" && has "Warning: ZENMEZO_Inventory.exe not found" && ! has "Creating desktop shortcut"
}

test_manifest_errors() {
    new_case false ''
    rm "$srv/update.xml"
    update
    has "Error fetching update.xml" && ! has "Starting" && [ -z "$(ls -A "$app")" ] || return 1
    echo "not xml" > "$srv/update.xml"
    update
    has "Error parsing update information" && ! has "Update completed" && ! has "Starting" || return 1
    new_case false '<File Name="missing.txt" ServerPath="" InstallPath="%AppPath%" />'
    update
    [ "$(grep -c "Retry downloading missing.txt" <<< "$out")" -eq 2 ] && has "Failed to download missing.txt" &&
        has "Update failed: 1 of 1 files could not be downloaded." && ! has "Update completed" && ! has "Starting"
}

passed=0 failed=0
for t in test_update test_compressed_update test_closes_running_program test_manifest_rules test_manifest_errors; do
    if $t; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAIL: $t"
        echo "$out"
    fi
done
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
