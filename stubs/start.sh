#!/usr/bin/env bash
# Starts what the program needs on this machine: MariaDB (loading db/BriviBex.sql into a missing
# database) and the stand-in servers of stubs/ that are not already answering.
# Usage: stubs/start.sh [DATABASE]   (default BriviBex)
set -e
cd "$(dirname "$0")/.."
database=${1:-BriviBex}

mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start >/dev/null
if ! mariadb -e "USE \`$database\`" 2>/dev/null; then
    mariadb -e "CREATE DATABASE \`$database\`; CREATE USER IF NOT EXISTS 'brivibex'@'localhost' IDENTIFIED BY 'brivibex'; GRANT ALL ON *.* TO 'brivibex'@'localhost'"
    mariadb "$database" < db/BriviBex.sql
fi
if [ ! stubs/pathmap/bin/pathmap.so -nt stubs/pathmap/pathmap.c ]; then
    mkdir -p stubs/pathmap/bin && cc -shared -fPIC -O2 -o stubs/pathmap/bin/pathmap.so stubs/pathmap/pathmap.c -ldl
fi
mkdir -p Mailer/PendingMail Mailer/PendingWhatsApp Mailer/PendingSMS Mailer/PendingTelegram WhatsAppFiles

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # port, project folder
    answers "$1" && return 0
    [ -f "stubs/$2/bin/Debug/net10.0/$2.dll" ] || dotnet build -nologo -v q "stubs/$2" >/dev/null
    nohup dotnet "stubs/$2/bin/Debug/net10.0/$2.dll" > "stubs/$2/bin/$2.log" 2>&1 &
    for _ in $(seq 50); do answers "$1" && return 0; sleep 0.2; done
    echo "stubs/$2 did not start: see stubs/$2/bin/$2.log" >&2; return 1
}
start 1433 SqlServer
start 5080 DnfTracker
