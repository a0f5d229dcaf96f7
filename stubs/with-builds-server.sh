#!/usr/bin/env bash
# Stand-in for the launcher's build server: runs s3rver (an S3-compatible server, from npm) on
# 127.0.0.1:4568 with a bucket "builds", seeds it with a changelog and small game builds made here
# from text, points the launcher at it through LORLAVIO_ASSET_ENDPOINT, runs the given command,
# stops the server and exits with the command's status.
# Usage: stubs/with-builds-server.sh CMD...
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
[ -d "$stubs/node_modules/s3rver" ] || (cd "$stubs" && npm ci --silent)

work=$(mktemp -d)
node "$stubs/node_modules/s3rver/bin/s3rver.js" -d "$work/data" -a 127.0.0.1 -p 4568 -s \
    --configure-bucket builds &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$work"' EXIT
endpoint=http://127.0.0.1:4568/builds
until curl -sf -o /dev/null "$endpoint/"; do kill -0 $server; sleep 0.2; done

put() { curl -sf -o /dev/null -X PUT --data-binary "@$2" "$endpoint/$1"; }

# The games: a Linux build that prints a line to stdout and one to stderr, a Windows one and a
# macOS bundle whose Info.plist names its executable.
mkdir -p "$work/linux" "$work/windows" "$work/macos/Cliffhome.app/Contents/MacOS"
printf '#!/bin/sh\necho "Cliffhome is running"\necho "Cliffhome has no sound card" >&2\nexit 0\n' \
    > "$work/linux/Cliffhome.x86_64"
chmod +x "$work/linux/Cliffhome.x86_64"
echo "Cliffhome for Windows" > "$work/windows/Cliffhome.exe"
cat > "$work/macos/Cliffhome.app/Contents/Info.plist" <<'PLIST'
<?xml version="1.0" encoding="UTF-8"?>
<plist version="1.0"><dict><key>CFBundleExecutable</key><string>CliffhomeMac</string></dict></plist>
PLIST
printf '#!/bin/sh\necho "Cliffhome is running"\n' > "$work/macos/Cliffhome.app/Contents/MacOS/CliffhomeMac"
chmod +x "$work/macos/Cliffhome.app/Contents/MacOS/CliffhomeMac"
tar -czf "$work/linux.tar.gz" -C "$work/linux" .
(cd "$work/windows" && python3 -m zipfile -c "$work/windows.zip" Cliffhome.exe)
(cd "$work/macos" && python3 -m zipfile -c "$work/macos.zip" Cliffhome.app)
: > "$work/empty"

printf '# Changelog\n\n## 1.10.0\n- Cliffs are taller\n- The launcher shows this list\n' > "$work/changelog.md"
put changelog.md "$work/changelog.md"
for version in 1.2.0 1.10.0; do
    put "bin/client/$version/Cliffhome-linux.tar.gz" "$work/linux.tar.gz"
    put "bin/client/$version/Cliffhome-windows.zip" "$work/windows.zip"
    put "bin/client/$version/Cliffhome-macos.zip" "$work/macos.zip"
done
# Keys the listing must skip: an empty upload and a version that isn't numeric.
put bin/client/1.11.0/Cliffhome-linux.tar.gz "$work/empty"
put bin/client/nightly/Cliffhome-linux.tar.gz "$work/linux.tar.gz"
# Old builds, enough that the listing runs past one page of 100 keys.
for n in $(seq 1 100); do put "bin/client/0.$n.0/Cliffhome-windows.zip" "$work/windows.zip"; done

export LORLAVIO_ASSET_ENDPOINT=$endpoint
status=0
"$@" || status=$?
exit $status
