#!/usr/bin/env bash
# Installs the ngen stand-in where PdbGenerator looks for it, and prints the WINDIR to set.
# PdbGenerator runs %WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe; on Linux the backslashes are
# part of one file name, so the stand-in is linked as "<dir>/win\Microsoft.NET\...\ngen.exe".
# Usage: WINDIR=$(stubs/ngen/setup.sh /tmp/ngen-stub)
set -eu
dir=$(mkdir -p "$1" && cd "$1" && pwd)
ln -sf "$(cd "$(dirname "$0")" && pwd)/ngen" "$dir/win\\Microsoft.NET\\Framework64\\v4.0.30319\\ngen.exe"
echo "$dir/win"
