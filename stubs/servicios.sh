#!/usr/bin/env bash
# Starts what the program and its tests need on this machine: MariaDB with the schema and the
# stubs/ data, and the validator stand-in on 127.0.0.1:8085. Installs the Debian packages when
# missing. Safe to run again.
set -e
cd "$(dirname "$0")/.."
faltan=""
command -v mono >/dev/null || faltan="$faltan mono-complete"
command -v xvfb-run >/dev/null || faltan="$faltan xvfb"
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || faltan="$faltan mariadb-server"
if [ -n "$faltan" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $faltan >/dev/null
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mysql -e "CREATE DATABASE IF NOT EXISTS db_handlerfacaf;
  CREATE USER IF NOT EXISTS 'miderio'@'localhost' IDENTIFIED BY 'miderio';
  CREATE USER IF NOT EXISTS 'miderio'@'127.0.0.1' IDENTIFIED BY 'miderio';
  GRANT ALL ON db_handlerfacaf.* TO 'miderio'@'localhost';
  GRANT ALL ON db_handlerfacaf.* TO 'miderio'@'127.0.0.1';"
mysql db_handlerfacaf < schema.sql
mysql db_handlerfacaf < stubs/datos.sql
# The validator stand-in, on 127.0.0.1:8085 unless it already answers there.
if ! (exec 3<>/dev/tcp/127.0.0.1/8085) 2>/dev/null; then
  dotnet build stubs/Validador -v q -nologo >/dev/null
  nohup mono stubs/Validador/bin/Debug/net48/Validador.exe 8085 >/tmp/validador.log 2>&1 &
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8085) 2>/dev/null && break; sleep 0.2; done
fi
