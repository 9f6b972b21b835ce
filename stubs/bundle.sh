#!/usr/bin/env bash
# Stand-in for the product's release packaging: lays a sample bundle in DIR, that is DIR/payload/
# with each file that Safety.Verify requires and DIR/bundle-manifest.json naming every file under
# payload/ with its real size and SHA-256. The runtime is the stand-in stubs/python.cs; the other
# files are placeholders, but launch_installed.py writes its arguments to launched.txt.
# Usage: bash stubs/bundle.sh DIR [VERSION]   (VERSION defaults to 1.0.0)
set -euo pipefail
dir=$1 version=${2:-1.0.0}
here=$(cd "$(dirname "$0")" && pwd)
payload=$dir/payload
rm -rf "$payload"
mkdir -p "$payload/runtime" "$payload/releases/$version"
mcs -nologo -out:"$payload/runtime/python.exe" "$here/python.cs"
cp "$payload/runtime/python.exe" "$payload/runtime/pythonw.exe"
echo "placeholder for the Python DLL" > "$payload/runtime/python312.dll"
echo "placeholder for the Python path file" > "$payload/runtime/python312._pth"
echo "# placeholder for the bootstrap" > "$payload/bootstrap.py"
for name in installation_launcher server desktop_ui; do
  echo "# placeholder for the release's $name" > "$payload/releases/$version/$name.py"
done
printf '{"version": "%s"}\n' "$version" > "$payload/obravik-active-release.json"
cat > "$payload/launch_installed.py" <<'PY'
import sys
with open("launched.txt", "w") as f:
    f.write(" ".join(sys.argv[1:]))
PY
rows=$(cd "$payload" && find . -type f | sort | while read -r f; do
  f=${f#./}
  printf '%s\n    {"path": "%s", "size": %s, "sha256": "%s"}' "${sep:-}" "$f" "$(stat -c %s "$f")" "$(sha256sum "$f" | cut -d' ' -f1)"
  sep=,
done)
printf '{\n  "product": "Obravik Supermarket System",\n  "format": 1,\n  "version": "%s",\n  "files": [%s\n  ]\n}\n' "$version" "$rows" > "$dir/bundle-manifest.json"
