#!/usr/bin/env bash
# Construeix i instal·la el substitut de macOS als camins que té macOS (cal ser root):
# les biblioteques natives amb gcc i socketfilterfw al seu camí absolut. Les eines de bin/
# es fan servir posant stubs/macos/bin primer al PATH.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
for fw in CoreGraphics ApplicationServices CoreFoundation; do
    mkdir -p "/System/Library/Frameworks/$fw.framework"
    extra=""
    [ "$fw" = CoreGraphics ] && extra="-lX11"
    gcc -shared -fPIC -O2 -o "/System/Library/Frameworks/$fw.framework/$fw" "$here/$fw.c" $extra
done
gcc -shared -fPIC -O2 -o /usr/lib/libSystem.B.dylib "$here/libSystem.c"
mkdir -p /usr/libexec/ApplicationFirewall
install -m 755 "$here/bin/socketfilterfw" /usr/libexec/ApplicationFirewall/socketfilterfw
chmod +x "$here"/bin/*
echo "substitut de macOS instal·lat"
