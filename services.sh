#!/usr/bin/env bash
# Starts what the program needs (MariaDB, the Hacienda stand-in in stubs/), then runs
# "test" (the tests) or "run" (the program, with an SMTP server for its mails), and stops what it started.
set -e
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server python3-aiosmtpd >/dev/null
fi
pids=""
trap 'kill $pids 2>/dev/null' EXIT
if ! mariadb -e 'SELECT 1' >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql: /run/mysqld
  mariadbd --user=mysql --bind-address=127.0.0.1 >/tmp/mariadbd.log 2>&1 &
  pids="$!"
  for i in $(seq 60); do mariadb -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS facturacion CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'tarea'@'localhost' IDENTIFIED BY 'tarea';
CREATE USER IF NOT EXISTS 'tarea'@'127.0.0.1' IDENTIFIED BY 'tarea';
GRANT ALL ON facturacion.* TO 'tarea'@'localhost', 'tarea'@'127.0.0.1';
SQL
mariadb facturacion < src/schema.sql
python3 stubs/hacienda.py 8089 usuario-hacienda clave-hacienda stubs/estados.txt &
pids="$pids $!"
if [ "$1" = run ]; then
  /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 &
  pids="$pids $!"
  dotnet build src -v q -nologo
  (cd src/bin/Debug/net10.0 && dotnet TareaSeguimientoHistorial.dll)
else
  dotnet test tests
fi
