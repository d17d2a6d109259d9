#!/usr/bin/env bash
# Abre el launcher como lo recibe un usuario: compila, deja la app de ejemplo (stubs/AppEjemplo) en la tienda
# sustituta (stubs/Tienda) con el nombre de download_url, arranca la tienda en el puerto de src/launcher.json,
# copia EvdaZa.exe y launcher.json a una carpeta nueva y lo abre desde allí con stubs/ (cmd.exe) en el PATH.
set -e
cd "$(dirname "$0")"
for p in src stubs/Tienda stubs/AppEjemplo; do dotnet build -v q -nologo "$p" -o "out/${p##*/}"; done
valor() { sed -n "s/.*\"$1\": *\"\([^\"]*\)\".*/\1/p" src/launcher.json; }
url=$(valor download_url)
puerto=$(valor web | sed 's/.*:\([0-9]*\).*/\1/')
tienda=$(mktemp -d) app=$(mktemp -d) launcher=$(mktemp -d)/EvdaZa
mkdir -p "$app/dependencias" "$launcher"
cp out/AppEjemplo/AppEjemplo.exe "$app/"
cp out/AppEjemplo/AppEjemplo.exe "$app/dependencias/"
(cd "$app" && zip -qr "$tienda/${url##*/}" .)
mono out/Tienda/Tienda.exe "$puerto" "$tienda" &
pid_tienda=$!
trap 'kill $pid_tienda' EXIT
cp out/src/EvdaZa.exe src/launcher.json "$launcher/"
echo "Launcher en $launcher; la app se instala en ${XDG_DATA_HOME:-$HOME/.local/share}/WendigoApps"
PATH="$PWD/stubs:$PATH" && cd "$launcher" && mono EvdaZa.exe
