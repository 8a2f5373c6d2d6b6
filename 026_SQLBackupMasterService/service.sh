#!/usr/bin/env bash
# Starts the built service under mono-service, with the SQL Server stand-in (stubs/SqlServer) on
# 127.0.0.1,$SQL_PORT (default 14330) keeping its databases in $SQL_DATA; "service.sh stop" ends both.
set -e
cd "$(dirname "$0")/.."
run=/tmp/SQLBackupMaster.Service
if [ "$1" = stop ]; then
  kill "$(cat $run.lock)" "$(cat $run.sql.pid)"
  exit
fi
mkdir -p "${SQL_DATA:=/tmp/sqlserver-standin}"
nohup mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe "${SQL_PORT:-14330}" "$SQL_DATA" > $run.sql.log 2>&1 &
echo $! > $run.sql.pid
bin="$PWD/026_SQLBackupMasterService/bin/Debug/net48"
mono-service -l:$run.lock -d:"$bin" "$bin/SQLBackupMaster.Service.exe"
echo "SQL Server stand-in on 127.0.0.1,${SQL_PORT:-14330}; service on net.tcp://127.0.0.1:8733/SQLBackupMaster/ClientComm"
