#!/bin/sh
# Builds MultiDataInstall and starts it on Mono from its output folder (under Xvfb when there is
# no display). The SQL Server stand-in (stubs/) keeps its servers in $SQLSERVER_STANDIN_DIR.
set -e
cd "$(dirname "$0")"
dotnet build MultiDataInstall -v q -nologo
if [ -z "$SQLSERVER_STANDIN_DIR" ]; then
    export SQLSERVER_STANDIN_DIR="$HOME/.sqlserver-standin"
    mkdir -p "$SQLSERVER_STANDIN_DIR/localhost"
fi
# The product's installer creates this key on Windows; the program refuses to start without it.
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Ixrano\MultiDataInstall").Close();' >/dev/null
export MONO_IOMAP=all
cd MultiDataInstall/bin/Debug/net48
if [ -n "$DISPLAY" ]; then exec mono MultiDataInstall.exe; fi
exec xvfb-run -a -s "-screen 0 1024x768x24" mono MultiDataInstall.exe
