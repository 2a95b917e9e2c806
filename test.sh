#!/usr/bin/env bash
# Builds everything, starts MariaDB and the stand-ins with a fresh BriviBexTest database, runs the tests.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q EscalationMail.slnx
mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "DROP DATABASE IF EXISTS BriviBexTest"
stubs/start.sh BriviBexTest
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/pathmap/bin/pathmap.so" xvfb-run -a dotnet test --no-build -nologo tests/EscalationMail.Tests "$@"
