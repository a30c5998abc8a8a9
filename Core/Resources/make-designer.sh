#!/bin/sh
# Makes Resource.designer.cs (the app's resource ids) from Resources/ with Debian's aapt
# (packages aapt and android-framework-res). aapt wants lower-case file names, so it works on a
# copy; the designer keeps the files' own names.
set -e
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
for f in Resources/*/*; do
	d="$tmp/res/$(basename "$(dirname "$f")")"
	mkdir -p "$d"
	cp "$f" "$d/$(basename "$f" | tr A-Z a-z)"
done
aapt package -f -m -J "$tmp" -M Properties/AndroidManifest.xml -S "$tmp/res" -I /usr/share/android-framework-res/framework-res.apk
python3 - "$tmp" > Resources/Resource.designer.cs <<'EOF'
import glob, os, re, sys
kinds = {"anim": "Animation", "color": "Color", "drawable": "Drawable", "id": "Id", "layout": "Layout", "raw": "Raw", "style": "Style"}
names = {os.path.splitext(os.path.basename(f))[0].lower(): os.path.splitext(os.path.basename(f))[0] for f in glob.glob("Resources/*/*")}
java = open(glob.glob(sys.argv[1] + "/**/R.java", recursive=True)[0]).read()
print("// Made by Resources/make-designer.sh from aapt's R.java: the app's resource ids.")
print('[assembly: global::Android.Runtime.ResourceDesignerAttribute("Core.Resource", IsApplication = true)]\n')
print("namespace Core\n{\n\tpublic partial class Resource\n\t{")
for kind, body in re.findall(r"public static final class (\w+) \{(.*?)\n    \}", java, re.S):
	if kind not in kinds:
		continue
	print("\t\tpublic partial class %s\n\t\t{" % kinds[kind])
	for name, value in re.findall(r"public static final int (\w+)=(0x[0-9a-f]+);", body):
		print("\t\t\tpublic const int %s = %d;" % (names.get(name, name) if kind not in ("id", "color", "style") else name, int(value, 16)))
	print("\t\t}")
print("\t}\n}")
EOF
rm -rf "$tmp"
