#!/usr/bin/env bash
# Builds, then runs the program under Mono with its stand-ins, each run on the same fresh registry,
# and checks what it printed and what it left in the registry and the database.
cd "$(dirname "$0")/.." || exit 1
root=$PWD tmp=$(mktemp -d) port=$((20000 + RANDOM % 20000))
dotnet build PrintJobConsole.slnx > "$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
export MONO_REGISTRY_PATH=$tmp/registry WMI_EVENTLOG=$tmp/events.tsv
settings=$MONO_REGISTRY_PATH/LocalMachine/software/evidencetisku/values.xml
passed=0 failed=0

check()
{
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; echo "$out"; fi
}
run() { out=$(mono src/bin/Debug/net48/PrintJobConsole.exe < /dev/null 2>&1); }
has() { grep -qF -- "$1" <<< "$out"; }
setting() { sed -n "/name=\"$1\"/{n;s/.*>\(.*\)<.*/\1/p}" "$settings"; }
rows() { sqlite3 "$tmp/Evidence_Tisku.db" "select * from PrintTable"; }
same() { [ "$1" = "$2" ]; }
event() { printf '%s\t%s\t%s\t%s\tPC01\\jnovak\t%s\n' "$1" "$2" "$2" "$3" "$4" >> "$WMI_EVENTLOG"; }

# first run: writes the default settings and the trial start, reads no events
run
check "first run asks for the settings" has "Run first windows version application and setting connecting parameters!"
check "first run reads no events" same "$(grep -c "Reading print job list" <<< "$out")" 0
check "first run writes the defaults" same "$(setting sqlIP) $(setting sqlLogin) $(setting sqlDB) $(setting Table) $(setting LastRecord)" \
    "192.168.50.143 sa Evidence_Tisku PrintTable 1970-01-01 01:00:00"

# as the settings program would: point sqlIP at the SQL Server stand-in on this machine
sed -i "s/192.168.50.143/127.0.0.1,$port/" "$settings"
sqlite3 "$tmp/Evidence_Tisku.db" < sql/PrintTable.sql
(cd "$tmp" && exec dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" $port) &
server=$!
trap 'kill $server; rm -rf "$tmp"' EXIT
for _ in $(seq 50); do (: > /dev/tcp/127.0.0.1/$port) 2> /dev/null && break; sleep 0.2; done

# import: two print jobs; an event of another code and a code-10 event that is no print job are skipped
event 101 10 20261203093015.000000+000 "Document 12, Report, final.docx owned by jnovak was printed on HP LaserJet 4250 through port USB001. Size in bytes: 52341. Pages printed: 3."
event 102 20 20261203094000.000000+000 "Document 99, Skipped.txt owned by jnovak was printed on HP LaserJet 4250 through port USB001. Size in bytes: 1. Pages printed: 1."
event 103 10 20261210101500.000000+000 "Document 13, Invoice.pdf owned by pdvorak was printed on Canon iR2520 through port LPT1. Size in bytes: 18022. Pages printed: 1."
event 104 10 20261210102000.000000+000 "Printer Canon iR2520 was set as the default printer."
imported="101|2026-03-12 09:30:15|jnovak|Report, final.docx|3|52341|HP LaserJet 4250
103|2026-10-12 10:15:00|pdvorak|Invoice.pdf|1|18022|Canon iR2520"
run
check "import shows the trial" has "Trial [day left : 7]"
check "import shows each insert" has "INSERT INTO PrintTable  VALUES ('101','2026-03-12 09:30:15','jnovak','Report, final.docx','3','52341','HP LaserJet 4250');"
check "import counts the print jobs" has "Import print jobs to database... (2)"
check "import writes the print jobs" same "$(rows)" "$imported"
check "import stores the last event's time" same "$(setting LastRecord)" 20261210102000.000000+000

# nothing new: the same log again
run
check "nothing new is said" has "New print job not found."
check "nothing new writes no rows" same "$(rows)" "$imported"
check "nothing new keeps LastRecord" same "$(setting LastRecord)" 20261210102000.000000+000

# import error: the table is missing, then back
sqlite3 "$tmp/Evidence_Tisku.db" "drop table PrintTable"
event 105 10 20261211080000.000000+000 "Document 14, Memo.txt owned by jnovak was printed on HP LaserJet 4250 through port USB001. Size in bytes: 900. Pages printed: 2."
run
check "import error is said" has "Import error !!!"
check "import error keeps LastRecord" same "$(setting LastRecord)" 20261210102000.000000+000
sqlite3 "$tmp/Evidence_Tisku.db" < sql/PrintTable.sql
run
check "after an import error the event is read again" same "$(rows)" "105|2026-11-12 08:00:00|jnovak|Memo.txt|2|900|HP LaserJet 4250"
check "after an import error LastRecord moves on" same "$(setting LastRecord)" 20261211080000.000000+000

# newest first, as the event log hands them out: a print job message without "through port" is
# skipped and not counted, the other is imported, and LastRecord is the newest event's time
event 107 10 20261211100000.000000+000 "Document 16, Plan.txt owned by jnovak was printed on HP LaserJet 4250 through port USB001. Size in bytes: 300. Pages printed: 4."
event 106 10 20261211090000.000000+000 "Document 15, Notes.txt owned by jnovak was printed on HP LaserJet 4250. Size in bytes: 100. Pages printed: 1."
run
check "a broken message is skipped and not counted" has "Import print jobs to database... (1)"
check "a broken message does not stop the others" same "$(rows)" "105|2026-11-12 08:00:00|jnovak|Memo.txt|2|900|HP LaserJet 4250
107|2026-11-12 10:00:00|jnovak|Plan.txt|4|300|HP LaserJet 4250"
check "newest first stores the newest event's time" same "$(setting LastRecord)" 20261211100000.000000+000

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
