#!/usr/bin/env bash
# Instala o que falta (Mono, Xvfb), põe o certificado de teste no repositório do Mono, compila e
# roda os testes (sob Xvfb, com a cultura pt-BR dos usuários).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v certmgr >/dev/null; then
    sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y mono-complete xvfb xauth openssl
fi
stubs/certificado.sh
LANG=pt_BR.UTF-8 xvfb-run -a dotnet test tests/SyveRel.Tests.csproj
