#!/usr/bin/env bash
# Starts DalroNex.exe from bin/ (or from $APPDIR) with the Windows stand-ins of stubs/, first
# starting the SQL Server stand-in when nothing answers at the port that Config.ini names.
root=$(cd "$(dirname "$0")" && pwd)
app=${APPDIR:-$root/bin}
export SystemRoot=$root/stubs/Windows CommonProgramFiles=$root/stubs/CommonFiles TEMP=${TMPDIR:-/tmp} MONO_IOMAP=all
export PROCESSOR_IDENTIFIER=$(sed -n 's/^vendor_id\s*: //p' /proc/cpuinfo | head -1)
port=$(sed -n 's/^ConnStr=.*Port=\([0-9]*\).*/\1/p' "$app/Config.ini")
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  mono "$root/bin/SqlServerStandIn.exe" "$port" "$app/DalroNex.db" "$app/TaskTable.sql" &
  until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
fi
ln -sf /usr/share/fonts/truetype/wqy/wqy-zenhei.ttc "$app/simsun.ttc"
cd "$app" && exec mono DalroNex.exe
