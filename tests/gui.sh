#!/bin/bash
# Runs the built program under Xvfb and drives its tray menu with xdotool
cd "$(dirname "$0")/.." && dotnet build -v q -o bin/out >/dev/null || exit 1
T=$(mktemp -d) && cp bin/out/* $T && cd $T && mkdir inbox
printf '#!/bin/sh\necho "start $1" >>rec; sleep 4; echo "end $1" >>rec\n' >job.sh && chmod +x job.sh
export DISPLAY=:7
Xvfb :7 -screen 0 800x600x24 2>/dev/null & sleep 1
trayer --edge top --align right --widthtype request --height 24 & trap 'kill $(jobs -p) 2>/dev/null' EXIT
pass=0 fail=0
ok() { if eval "$2"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }
set() { sed -i "s|\"$1\" value=\"[^\"]*\"|\"$1\" value=\"$2\"|" GUIDaemon.exe.config; }
menu() { xdotool mousemove 787 12 click 3; sleep 1; xdotool mousemove 712 $1 click 1; }
ended() { timeout 20 tail --pid=$P -f /dev/null; }
set Program $T/job.sh; set Parallel 1; set Poll 0; set Loglevel 1
mono GUIDaemon.exe & P=$!; sleep 4
ok start 'xdotool search --name "SmartDaemon started." >/dev/null && [ -f GUIDaemon.log ]'
touch inbox/a.job "inbox/b b.job" inbox/c.txt
menu 25; mv "inbox/b b.job" b; menu 25; mv b "inbox/b b.job"; menu 25; sleep 7; menu 25; sleep 1
ok check '[ "$(cut -c1-3 rec | tr -d "\n")" = staendstaend ] && [ $(grep -c "start.*job" rec) = 2 ] && ! grep -q Checking GUIDaemon.log'
touch inbox/d.job; menu 25; menu 44; ended
ok exit '[ "$(tail -1 rec)" = "end inbox/d.job" ] && grep -q "Ended inbox/d.job" GUIDaemon.log'
rm inbox/* rec; set Poll 300; set Loglevel x
mono GUIDaemon.exe & P=$!; sleep 3; touch inbox/e.job; sleep 4
ok poll 'grep -q "start inbox/e.job" rec && grep -q Checking GUIDaemon.log'
menu 44; ended
echo "$pass passed, $fail failed"; [ $fail = 0 ]
