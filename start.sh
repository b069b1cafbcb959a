#!/bin/bash
# Builds SyriVio in Release, lays out its install folder under run/ and starts it with
# mono-service. The lock file, which holds the service's pid, lies outside run/Alvelio/, where
# every new file is deleted while the service runs.
set -e
cd "$(dirname "$0")"
dotnet build SyriVio.csproj -c Release -o run/build
dotnet build stubs/AlvelioClientTrayApp/AlvelioClientTrayApp.csproj -c Release -o run/build
mkdir -p run/Alvelio/SyriVio/lib
cp run/build/SyriVio.exe run/build/SyriVio.exe.config run/Alvelio/SyriVio/
cp run/build/log4net.dll run/Alvelio/SyriVio/lib/
cp run/build/AlvelioClientTrayApp.exe run/Alvelio/
mono-service -l:"$PWD/run/SyriVio.lock" -d:"$PWD/run/Alvelio/SyriVio" "$PWD/run/Alvelio/SyriVio/SyriVio.exe"
