#!/usr/bin/env bash
# Starts the service here, as root: the SQL Server and rate API stand-ins, then the built service under
# mono-service with its own folder as working directory, where D:/SPDV/config/configuracion.xml is read
# and ServicioTasaCambio.log is written. Rates are served from run/tasas.json; what Notificador prints
# goes to run/servicio.out. Stop it with: kill $(cat run/servicio.lock)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SPDV.slnx -v q -nologo >/dev/null
bash stubs/start.sh
bin=$PWD/002_WindowsServiceTasaCambio/bin/Debug/net48
mkdir -p "$bin/D:/SPDV/config"
cp -n 002_WindowsServiceTasaCambio/configuracion.xml "$bin/D:/SPDV/config/"
[ -f run/tasas.json ] || echo '[{"Id": 1, "Fecha": "2026-01-02T08:00:00", "Valor": 36.55}]' > run/tasas.json
nohup dotnet stubs/RateApi/bin/Debug/net10.0/RateApi.dll "$bin/D:/SPDV/config/configuracion.xml" run/tasas.json \
  </dev/null >run/rateapi.log 2>&1 &
MONO_IOMAP=all nohup mono-service --no-daemon -d:"$bin" -l:"$PWD/run/servicio.lock" "$bin/WindowsServiceTasaCambio.exe" \
  </dev/null >run/servicio.out 2>&1 &
echo "Service started: log in $bin/ServicioTasaCambio.log"
