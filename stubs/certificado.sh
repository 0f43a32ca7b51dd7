#!/usr/bin/env bash
# Substituto do token com o certificado da empresa: cria um certificado e-CNPJ de teste,
# autoassinado (CN "NOME:CNPJ", válido a partir de agora), e o põe com a chave privada no
# repositório "MY" do usuário atual do Mono (~/.config/.mono/certs), onde TelaInicial o procura.
# Uso: stubs/certificado.sh [CNPJ] [NOME] [dias de validade]
set -euo pipefail
cnpj=${1:-11222333000181}
nome=${2:-EMPRESA TESTE LTDA}
dias=${3:-365}
for f in ~/.config/.mono/certs/My/*.cer; do
  if [ -e "$f" ] && openssl x509 -inform DER -in "$f" -noout -subject | grep -q ":$cnpj"; then
    echo "Certificado de $cnpj já instalado"; exit 0
  fi
done
pasta=$(mktemp -d)
trap 'rm -rf "$pasta"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$pasta/chave.pem" -out "$pasta/cert.pem" \
  -subj "/C=BR/O=ICP-Brasil/CN=$nome:$cnpj" -days "$dias" \
  -addext "keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment" 2>/dev/null
openssl x509 -in "$pasta/cert.pem" -outform DER -out "$pasta/cert.cer"
openssl pkcs12 -export -inkey "$pasta/chave.pem" -in "$pasta/cert.pem" -out "$pasta/cert.pfx" -passout pass:teste \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
mkdir -p ~/.config/.mono/certs/My
[ -e ~/.config/.mono/certs/MY ] || ln -s My ~/.config/.mono/certs/MY
certmgr -add -c My "$pasta/cert.cer" >/dev/null
certmgr -importKey -c -p teste My "$pasta/cert.pfx" >/dev/null
echo "Certificado instalado: CN=$nome:$cnpj, válido por $dias dias"
