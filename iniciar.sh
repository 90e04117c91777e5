#!/usr/bin/env bash
# Inicia um programa a partir da saída do build, com os stand-ins de stubs/ ao lado do exe:
#   ./iniciar.sh norlenix
#   ./iniciar.sh emissornf
# Sem tela (DISPLAY vazio) roda sob xvfb-run.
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
    exe=EmissorNF.exe ;;
  *) echo "uso: $0 norlenix|emissornf" >&2; exit 2 ;;
esac
[ -f "$pasta/$exe" ] || dotnet build "$projeto" -v q
cd "$pasta"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then exec mono "$exe"; else exec xvfb-run -a mono "$exe"; fi
