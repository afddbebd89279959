#!/usr/bin/env bash
# Builds the example, lays out the CDN in example/.cdn, serves it on 127.0.0.1 at the packaged UrlList's port and runs the driver.
# Usage: example/run.sh [name=value ...], e.g. isLoadDll=false. CDN=off example/run.sh runs with the CDN stopped.
set -e
cd "$(dirname "$0")"
out=bin/run
dotnet build Example.csproj -o "$out" -nologo -v q
rm -rf .cdn
cp -r cdn .cdn
mkdir -p .cdn/Dll "$out/StreamingAssets/Dll"
cp "$out/Assembly-CSharp.dll" .cdn/Dll/Assembly-CSharp.bytes
cp "$out/Assembly-CSharp.dll" "$out/StreamingAssets/Dll/Assembly-CSharp.bytes"
(cd .cdn && find . -type f ! -name config.txt ! -name DriverVersion.txt | sed 's|^\./||' | sort | while read -r f; do
  echo "$f,$(md5sum < "$f" | cut -d' ' -f1),$(stat -c %s "$f")"
done > mmo/cn/DriverVersion.txt)
if [ "$CDN" != off ]; then
  port=$(grep -o '"updateUrl": "http://127.0.0.1:[0-9]*' "$out/StreamingAssets/UrlList.txt" | grep -o '[0-9]*$')
  python3 -m http.server "$port" --bind 127.0.0.1 --directory .cdn > /dev/null 2>&1 &
  server=$!
  trap 'kill $server' EXIT
  for i in $(seq 50); do (: < "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break; sleep 0.1; done
fi
"$out/Assembly-CSharp" "$@"
