#!/usr/bin/env bash
# Compila e inicia os substitutos (API do ERP em 127.0.0.1:5080, SEFAZ em 127.0.0.1:5090, pedidos
# em stubs/trabalho/pendentes) e o programa, sob Xvfb quando não há tela.
set -euo pipefail
cd "$(dirname "$0")"
stubs/certificado.sh
dotnet build src/SyveRel.csproj -v q -nologo
dotnet build stubs/Stubs.csproj -v q -nologo
mono stubs/bin/Debug/net48/SyveRel.Stubs.exe "$PWD/stubs/trabalho" 5080 5090 &
substitutos=$!
trap 'kill $substitutos' EXIT
export PATH="$PWD/stubs/windows:$PATH" LANG=pt_BR.UTF-8
cd src/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then mono SyveRel.exe; else xvfb-run -a -s "-screen 0 1024x768x24" mono SyveRel.exe; fi
