#!/usr/bin/env bash
# Inicia um programa a partir da saída do build, com os stand-ins de stubs/ ao lado do exe:
#   ./iniciar.sh norlenix
#   ./iniciar.sh emissornf     (com a SEFAZ substituta de stubs/Sefaz na porta 8690)
# Sem tela (DISPLAY vazio) roda sob um Xvfb.
set -e
raiz=$(cd "$(dirname "$0")" && pwd)
case "$1" in
  norlenix)
    projeto="$raiz/002_NorleNix/NorleNix.csproj"
    pasta="$raiz/002_NorleNix/bin/Debug/net48"
    exe=NorleNix.exe
    # DadosPDV/DadosTEF/DadosLoja leem C:\\CalsarexPDV\\Parameters\\*.xml, que sob MONO_IOMAP é
    # C:/CalsarexPDV/Parameters/ na pasta corrente; cópias já feitas não são sobrescritas.
    mkdir -p "$pasta/C:/CalsarexPDV/Parameters"
    cp -n "$raiz"/002_NorleNix/Parameters/*.xml "$pasta/C:/CalsarexPDV/Parameters/" ;;
  emissornf)
    projeto="$raiz/001_EmissorNF/EmissorNF.csproj"
    pasta="$raiz/001_EmissorNF/bin/Debug/net48"
    exe=EmissorNF.exe
    sefaz="$raiz/stubs/Sefaz/bin/Debug/net48/Sefaz.exe"
    [ -f "$sefaz" ] || dotnet build "$raiz/stubs/Sefaz/Sefaz.csproj" -v q ;;
  *) echo "uso: $0 norlenix|emissornf" >&2; exit 2 ;;
esac
[ -f "$pasta/$exe" ] || dotnet build "$projeto" -v q
cd "$pasta"
export MONO_IOMAP=all
if [ "$1" = norlenix ]; then
  if [ -n "$DISPLAY" ]; then exec mono "$exe"; else exec xvfb-run -a mono "$exe"; fi
fi

# O certificado A1 de QuateMex.xml (certificado.pfx, senha 1234), feito uma vez e nunca versionado,
# com a cifra antiga que o Mono lê.
if [ ! -f certificado.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout certificado.key -out certificado.pem -days 365 \
    -subj "/CN=LOJA EXEMPLO LTDA:11222333000181" 2>/dev/null
  openssl pkcs12 -export -in certificado.pem -inkey certificado.key -out certificado.pfx -passout pass:1234 \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  rm -f certificado.key certificado.pem
fi
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono "$sefaz" 8690 &
# Um Xvfb próprio, que continua de pé quando AtualizarEmissorNF reinicia o programa.
if [ -z "$DISPLAY" ]; then
  n=90; while [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
  Xvfb :$n -nolisten tcp -noreset >/dev/null 2>&1 &
  export DISPLAY=:$n
  sleep 1
fi
mono "$exe" || true
# Depois de AtualizarEmissorNF o programa novo abre a porta 8689 em alguns segundos e segue nela:
# espera-se por ele.
sleep 8
while curl -s -o /dev/null -d '' http://127.0.0.1:8689/; do sleep 2; done
