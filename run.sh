#!/usr/bin/env bash
# Runs one job of EscalationMail as a user does: ./run.sh CATEGORY ACTIVITY (no arguments: FILEUPLOAD WHATSAPP).
set -e
cd "$(dirname "$0")"
stubs/start.sh
exe=src/bin/Debug/net48/EscalationMail.exe
if [ ! -f "$exe" ] || [ -n "$(find src stubs/Excel -newer "$exe" \( -name '*.cs*' -o -name App.config \) -not -path '*/obj/*')" ]; then
    dotnet build -nologo -v q src/EscalationMail.csproj >/dev/null
fi
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/pathmap/bin/pathmap.so" xvfb-run -a mono "$exe" "$@"
