#!/bin/sh
# Starts what the example needs (redis-server and the SQL Server stand-in), runs the example with
# the video files named on the command line (in a fresh example-data folder), then stops both.
set -e
for f in "$@"; do set -- "$@" "$(realpath "$f")"; shift; done
cd "$(dirname "$0")"
OUT=bin/Debug/net48
dotnet build -v q -nologo Example.csproj >/dev/null
rm -rf example-data && mkdir -p example-data
redis-server --port 16380 --bind 127.0.0.1 --save "" --appendonly no >example-data/redis.log 2>&1 &
REDIS=$!
mono $OUT/SqlServerStandIn.exe "Data Source=127.0.0.1,14331" example-data/site.sqlite >example-data/sql.log 2>&1 &
SQL=$!
trap 'kill $REDIS $SQL 2>/dev/null' EXIT
sleep 2
mono $OUT/Example.exe "$@"
