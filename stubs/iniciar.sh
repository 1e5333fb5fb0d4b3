#!/usr/bin/env bash
# Starts the program as a user would, on this machine: the services of servicios.sh, the data
# folder datos/ (the path setting), the stand-in printer first on PATH and a display (Xvfb on
# :99 unless DISPLAY is set).
set -e
cd "$(dirname "$0")/.."
bash stubs/servicios.sh
dotnet build src -v q -nologo >/dev/null
datos="${MIDERIO_DATOS:-$PWD/datos}"
mkdir -p "$datos"
sed -i "s|key=\"path\" value=\"[^\"]*\"|key=\"path\" value=\"$datos\"|" src/bin/Debug/net48/ClienteMiderio.exe.config
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & sleep 1; }
fi
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
exec mono src/bin/Debug/net48/ClienteMiderio.exe
