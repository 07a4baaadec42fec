#!/bin/bash
# Runs the sink through the stand-ins: the SQL Server stand-in on a SQLite file (tables made from the shipped schema),
# the sample config file in an install folder that the registry names, as the MSI would set it, and the SMTP host
# stand-in with the arguments given (see stubs/SmtpHost/Program.cs). Work folder: $BACKEND_WORK, else /tmp/backend.
set -eu
cd "$(dirname "$0")/../.."
work=${BACKEND_WORK:-/tmp/backend}
port=${BACKEND_PORT:-1433}
mkdir -p "$work/install" "$work/eventlog"
[ -f "$work/maillog.db" ] || sqlite3 "$work/maillog.db" < ManagedSinks/Schema.sql
sed "s/127.0.0.1,1433/127.0.0.1,$port/" ManagedSinks/Config.xml > "$work/install/Config.xml"
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer\", \"Installation Folder\", \"$work/install\");"
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe "$port" "$work/maillog.db" &
trap 'kill $!' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 0.2; done
MONO_EVENTLOG_TYPE="local:$work/eventlog" mono stubs/SmtpHost/bin/Debug/net48/SmtpHost.exe "$@"
