#!/bin/sh
# Packs the example payload's packages (see README): each folder under stubs/packages/ (OpenTAP holds the tap stand-in)
# becomes a zip laid out as the installation folder, with Packages/<Name>/package.xml listing its files,
# named as PackageSpecifier.GetPackageCacheName(). Writes them into the folder given, else stubs/Files.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out=$(cd "${1:-$stubs/Files}" && pwd)

pack() { # name version package-file
    work=$(mktemp -d)
    cp -r "$stubs/packages/$1/." "$work"
    mkdir -p "$work/Packages/$1"
    {
        echo "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
        echo "<Package Name=\"$1\" Version=\"$2\" xmlns=\"http://opentap.io/schemas/package\">"
        echo "  <Files>"
        (cd "$work" && find . -type f | sed 's|^\./||' | sort | sed 's|.*|    <File Path="&"/>|')
        echo "  </Files>"
        echo "</Package>"
    } > "$work/Packages/$1/package.xml"
    rm -f "$out/$3"
    (cd "$work" && zip -q -r "$out/$3" .)
    rm -rf "$work"
}

pack OpenTAP 9.25.1 OpenTAP.9.25.1.x64.Linux.TapPackage
pack CorePlugins 1.0.0 CorePlugins.1.0.0.Linux.TapPackage
pack DemoPlugins 1.0.0 DemoPlugins.1.0.0.Linux.TapPackage
