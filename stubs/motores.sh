#!/usr/bin/env bash
# Build step off Windows (stand-ins, not the real parts): compiles stubs/kernel32.c into the output
# folder and makes the engine folders fb25, fb3 and fb5 there, all three from Debian's Firebird 3.0.
set -e
saida=$1
aqui=$(cd "$(dirname "$0")" && pwd)
cc -shared -fPIC -o "$saida/libkernel32.so" "$aqui/kernel32.c" -ldl
multiarch=$(cc -dumpmachine)
fb=/usr/lib/$multiarch/firebird/3.0
for motor in fb25 fb3 fb5; do
  mkdir -p "$saida/$motor/intl"
  ln -sf "/usr/lib/$multiarch/libfbclient.so.2" "$saida/$motor/fbclient.dll"
  # Uma copia: com um link, o motor nao acha o WIN1252.
  cp -f "$fb/intl/libfbintl.so" "$saida/$motor/intl/libfbintl.so"
done
