#!/usr/bin/env bash
# Stand-in for the Track2go update site: publishes the stand-in setup (stubs/setup) as release
# VERSION, split into parts beside stable/latest.json, and serves it on http://127.0.0.1:8765.
# Called again while serving, it republishes, so a newer version can be offered.
set -e
version=${1:?usage: feed.sh VERSION}
here=$(cd "$(dirname "$0")" && pwd)
site=$here/feed

dotnet build "$here/setup" -nologo -v q
rm -rf "$site"; mkdir -p "$site/stable" "$site/releases/$version"
exe=$site/releases/$version/Track2go-Setup-$version.exe
cp "$here/setup/bin/Debug/net48/Setup.exe" "$exe"
# The site holds a release as parts; the installer joins them back in order.
split -n 2 -d --additional-suffix=.part "$exe" "$exe."
size=$(stat -c %s "$exe"); sha=$(sha256sum "$exe" | cut -d' ' -f1); rm "$exe"
parts=$(cd "$site" && ls releases/"$version"/*.part | sed 's/.*/"&"/' | paste -sd,)
printf '{"version":"%s","size":%s,"sha256":"%s","parts":[%s]}\n' "$version" "$size" "$sha" "$parts" > "$site/stable/latest.json"

answers() { python3 -c 'import urllib.request; urllib.request.urlopen("http://127.0.0.1:8765/stable/latest.json", timeout=2)' 2>/dev/null; }
if ! answers; then
    nohup python3 -m http.server 8765 --bind 127.0.0.1 --directory "$site" >/dev/null 2>&1 &
    for _ in $(seq 50); do answers && break; sleep 0.2; done
fi
answers && echo "Feed serves Track2go v$version on http://127.0.0.1:8765"
