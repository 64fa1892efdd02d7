#!/usr/bin/env bash
# Builds every program and the stand-ins in stubs/ into build/, then runs the tests under Xvfb.
# "bash build.sh" builds and tests; "bash build.sh --sem-testes" only builds.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build/ImprimirRaw
gcc -shared -fPIC -O2 -Wall -o build/ImprimirRaw/libwinspool.drv.so stubs/spooler/winspool.c
dotnet build -nologo -v q 003_NorlatiaImprimirRaw/ImprimirRaw/ImprimirRaw.csproj
dotnet build -nologo -v q 002_NorlatiaSuporte/Suporte/Suporte.csproj

# The installer's package: stubs/kit plus the built programs, zipped (entry names are the kit's
# relative paths) and embedded in NORLATIA-Instalador.exe; the updater is the same package plus
# ATUALIZADOR.txt and NOVIDADES.txt, built apart into build/Atualizador.
dotnet build -nologo -v q 001_Norlatia/Desinstalador/Desinstalador.csproj
rm -rf build/kit build/kit-atualizador build/kit.zip build/kit-atualizador.zip
cp -r stubs/kit build/kit
cp build/Desinstalador/NORLATIA-Desinstalador.exe build/kit/servico/
# stand-ins do kit: the C# stand-ins that the package carries are built here into build/kit/...
mkdir -p build/kit/node "build/kit/programas/NORLATIA PDV-win32-x64" "build/kit/programas/NORLATIA Retaguarda-win32-x64"
mcs -nologo -out:build/kit/node/node.exe stubs/programas/Node.cs
mcs -nologo -r:System.Web.Extensions -out:build/kit/servico/NorlatiaServidor.exe stubs/programas/NorlatiaServidor.cs
mcs -nologo -r:System.Web.Extensions -out:"build/kit/programas/NORLATIA PDV-win32-x64/NORLATIA PDV.exe" stubs/programas/ProgramaNorlatia.cs
mcs -nologo -r:System.Web.Extensions -out:"build/kit/programas/NORLATIA Retaguarda-win32-x64/NORLATIA Retaguarda.exe" stubs/programas/ProgramaNorlatia.cs
# suporte-remoto/ (002): NORLATIA-Suporte.exe, the RustDesk stand-in (stubs/rustdesk, under the
# file name suporte.json gives), RustDesk2.modelo.toml (from stubs/kit) and suporte.json with the
# SHA-256 of each file, read by the tool (Configuracao) and by the installer (GuardarSuporte).
remoto=build/kit/suporte-remoto
cp build/Suporte/NORLATIA-Suporte.exe $remoto/
mcs -nologo -out:$remoto/rustdesk.exe stubs/rustdesk/RustDesk.cs
sha() { sha256sum "$remoto/$1" | cut -d' ' -f1; }
cat > $remoto/suporte.json <<FIM
{
  "versao": "1.0.0",
  "servidor": { "host": "127.0.0.1", "chave": "HtcRVZRelhNBIF+tUIWVKx+5fh4RWdRibHNiNCAww0A=" },
  "sessao": { "limite_sessao_min": 60, "aviso_antes_min": 5, "espera_aceite_min": 10 },
  "rustdesk": { "versao": "1.3.9-substituto", "arquivo": "rustdesk.exe", "sha256": "$(sha rustdesk.exe)",
    "assinante": "sem assinatura (substituto)", "assinante_impressao": "0000000000000000000000000000000000000000" },
  "contato": { "texto": "WhatsApp (00) 90000-0000" },
  "arquivos": { "NORLATIA-Suporte.exe": "$(sha NORLATIA-Suporte.exe)", "rustdesk.exe": "$(sha rustdesk.exe)",
    "RustDesk2.modelo.toml": "$(sha RustDesk2.modelo.toml)" }
}
FIM
cp -r build/kit build/kit-atualizador
cp stubs/atualizador/ATUALIZADOR.txt stubs/atualizador/NOVIDADES.txt build/kit-atualizador/
(cd build/kit && zip -qrXD ../kit.zip .)
(cd build/kit-atualizador && zip -qrXD ../kit-atualizador.zip .)
dotnet build -nologo -v q 001_Norlatia/Instalador/Instalador.csproj -p:Kit="$PWD/build/kit.zip"
dotnet build -nologo -v q 001_Norlatia/Instalador/Instalador.csproj -p:Kit="$PWD/build/kit-atualizador.zip" \
  -p:OutputPath="$PWD/build/Atualizador/" -p:IntermediateOutputPath="$PWD/build/obj-atualizador/"
if [ "${1:-}" != "--sem-testes" ]; then
  xvfb-run -a dotnet test -nologo tests/Norlatia.Testes.csproj
fi
