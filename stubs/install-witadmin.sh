#!/bin/bash
# Installs the stand-in for witadmin.exe (stubs/witadmin) where WITSync's TfsUtility.FindFile looks
# for it. FindFile builds <fixed drive> + "Program Files\Microsoft Visual Studio 10.0\Common7\IDE";
# on Linux the fixed drive is "/", so that is one folder under / whose name holds the backslashes.
# The witadmin.exe put there is a small sh script that runs the built stand-in with dotnet.
# (On Windows, copy the built witadmin.exe into the Visual Studio 10.0 IDE folder instead.)
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$here/witadmin/bin/install"
ide='/Program Files\Microsoft Visual Studio 10.0\Common7\IDE'

dotnet build "$here/witadmin/witadmin.csproj" -c Release -o "$out" -nologo -v quiet
test -f "$out/witadmin.dll"

dotnet_path="$(command -v dotnet)"
quote() { printf "'%s'" "$(printf '%s' "$1" | sed "s/'/'\\\\''/g")"; }

mkdir -p "$ide"
{
    echo '#!/bin/sh'
    echo '# Stand-in for witadmin.exe: runs the witadmin stand-in built from stubs/witadmin.'
    echo "exec $(quote "$dotnet_path") $(quote "$out/witadmin.dll") \"\$@\""
} > "$ide/witadmin.exe"
chmod +x "$ide/witadmin.exe"
echo "Installed $ide/witadmin.exe"
