#!/bin/sh
# Puts the stand-ins for Windows Installer and the BackupChain Monitor where the program
# looks for them under Mono (needs root): /msiexec.exe and /LorreTia Inc/BackupChain/BackupChain.exe.
# The Monitor is bundled with the Mono runtime (mkbundle), so that Mono names its main module
# BackupChain.exe; a plain managed .exe would run as mono-sgen.
set -e
cd "$(dirname "$0")"
install -m 755 msiexec.exe /msiexec.exe
mkdir -p "/LorreTia Inc/BackupChain"
build=$(mktemp -d)
mcs -out:"$build/BackupChain.exe" BackupChain.cs
mkbundle --simple --deps --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o "/LorreTia Inc/BackupChain/BackupChain.exe" "$build/BackupChain.exe" > /dev/null
rm -r "$build"
