#!/usr/bin/env bash
# Stand-in do servidor de atualizacao (1 de 2): monta SITE/manifest.json a partir dos arquivos
# em SITE/files, com tamanho e md5 calculados aqui. SITE/files/BrilaVel.exe, quando existe, vira
# a entrada "launcher" (auto-update) e fica fora da lista de arquivos do client.
# Uso: bash stubs/make-site.sh SITE [VERSAO] [NOTICIA]
set -eu
site=$1; version=${2:-1.0}; news=${3:-Versao $version publicada.}
today=$(date +%Y-%m-%d)
esc() { printf '%s' "$1" | sed 's/\\/\\\\/g; s/"/\\"/g'; }
entry() { printf '"size": %s, "md5": "%s"' "$(stat -c %s "$1")" "$(md5sum < "$1" | cut -d' ' -f1)"; }
cd "$site"
mkdir -p files
{
  printf '{\n  "version": "%s",\n  "released": "%s",\n' "$(esc "$version")" "$today"
  printf '  "news": [ { "title": "Versao %s", "date": "%s", "text": "%s" } ],\n' "$(esc "$version")" "$today" "$(esc "$news")"
  if [ -f files/BrilaVel.exe ]; then printf '  "launcher": { "file": "BrilaVel.exe", %s },\n' "$(entry files/BrilaVel.exe)"; fi
  printf '  "files": ['
  sep=""
  while IFS= read -r f; do
    printf '%s\n    { "path": "%s", %s }' "$sep" "$(esc "${f#files/}")" "$(entry "$f")"
    sep=","
  done < <(find files -type f ! -path files/BrilaVel.exe | sort)
  printf '\n  ]\n}\n'
} > manifest.json.tmp
mv manifest.json.tmp manifest.json
