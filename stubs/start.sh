#!/usr/bin/env bash
# Starts the program with its stand-ins: SQL Server (stubs/SqlServer) on 127.0.0.1:1433 with its
# database in Evidence_Tisku.db here, and WMI's event log from $WMI_EVENTLOG (default
# stubs/NTLogEvent.tsv).
cd "$(dirname "$0")/.." || exit 1
[ -f src/bin/Debug/net48/PrintJobConsole.exe ] || dotnet build PrintJobConsole.slnx || exit 1
export WMI_EVENTLOG="${WMI_EVENTLOG:-stubs/NTLogEvent.tsv}"
[ -n "$(sqlite3 Evidence_Tisku.db .tables)" ] || sqlite3 Evidence_Tisku.db < sql/PrintTable.sql
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 &
trap 'kill $!' EXIT
until (: > /dev/tcp/127.0.0.1/1433) 2> /dev/null; do sleep 0.2; done
mono src/bin/Debug/net48/PrintJobConsole.exe
