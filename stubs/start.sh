#!/usr/bin/env bash
# Compila o launcher e o stand-in do client, monta o site local (make-site.sh), sobe o nginx
# (nginx.conf) e abre o launcher numa pasta de jogo nova. RUN escolhe a pasta (padrao /tmp/brilavel).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${RUN:-/tmp/brilavel}
dotnet build -c Release "$here/../src/BrilaVel.csproj" -o "$run/bin"
dotnet build -c Release "$here/client/GameClient.csproj" -o "$run/clientbin"
mkdir -p "$run/site/files"
cp "$run/clientbin/GameClient.exe" "$run/site/files/client_dx.exe"
cp "$run/clientbin/GameClient.exe" "$run/site/files/client_gl.exe"
bash "$here/make-site.sh" "$run/site" "${VERSION:-1.0}"
nginx -p "$run" -c "$here/nginx.conf" -s stop 2>/dev/null && sleep 1 || true
nginx -p "$run" -c "$here/nginx.conf"
rm -rf "$run/game"
mkdir -p "$run/game"
cp "$run/bin/BrilaVel.exe" "$here/launcher.json" "$run/game/"
cd "$run/game"
# sem display, um Xvfb proprio (e nao xvfb-run), que segue vivo quando o launcher se reinicia
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :88 -screen 0 1024x768x24 >/dev/null 2>&1 &
    export DISPLAY=:88
    sleep 1
fi
exec mono BrilaVel.exe
