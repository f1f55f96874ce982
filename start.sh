#!/usr/bin/env bash
# Starts the SQL Server stand-in (127.0.0.1:14330, database example/shop.db made from example/schema.sql)
# and the server program (127.0.0.1:8085) with the example's business assembly and adapters deployed
# beside it. Runs until stopped with Ctrl-C, which stops both.
set -euo pipefail
cd "$(dirname "$0")"
for project in example/Client/Client.csproj server/DMServerHost.csproj stubs/SqlServer/SqlServerStandIn.csproj; do
  dotnet build -v q -nologo "$project" >/dev/null
done
out=server/bin/Debug/net48
cp example/Shop/bin/Debug/net48/Shop.dll example/adapters.xml "$out"/
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe Port=14330 Database=example/shop.db Schema=example/schema.sql &
database=$!
trap 'kill $database 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
cd "$out"
mono DMServerHost.exe
