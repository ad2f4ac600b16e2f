#!/usr/bin/env bash
# Sets up the stand-ins of this folder (run as root; again at any time): installs the packages,
# makes a CA and the server's certificate and trusts the CA, maps the portal's and the mobile
# service's names to 127.0.0.1, builds the native stand-ins and the launcher, fills build/data and
# starts the HTTPS stand-in (server.py) in the background, its pid in build/server.pid.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd); build=$stubs/build
apt-get update -q >/dev/null
DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb xauth libgdiplus ca-certificates-mono fonts-nanum openssl gcc curl >/dev/null
mkdir -p "$build"
if [ ! -f "$build/server.crt" ]; then
  # A name of its own for each CA: Mono's store keeps one certificate per subject, so a new CA under an old name would go unused.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Brasserie stand-in CA $(date +%s%N)" -keyout "$build/ca.key" -out "$build/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=game-portal.example" -keyout "$build/server.key" -out "$build/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:game-portal.example,DNS:mobile-service.example\n' > "$build/san.ext"
  openssl x509 -req -in "$build/server.csr" -CA "$build/ca.crt" -CAkey "$build/ca.key" -CAcreateserial -days 825 -extfile "$build/san.ext" -out "$build/server.crt" 2>/dev/null
fi
cp "$build/ca.crt" /usr/local/share/ca-certificates/brasserie-standin.crt
update-ca-certificates >/dev/null
grep -q 'game-portal.example' /etc/hosts || echo '127.0.0.1 game-portal.example mobile-service.example' >> /etc/hosts
gcc -O2 -o "$build/standin" "$stubs/standin.c"
gcc -O2 -shared -fPIC -o "$build/libwinexec.so" "$stubs/winexec.c" -ldl
gcc -O2 -shared -fPIC -o "$build/libuser32.so" "$stubs/winapi.c"
cp "$build/libuser32.so" "$build/libkernel32.so"
dotnet build "$stubs/../src" -nologo -v q
launcher=$stubs/../src/bin/Debug/net48/Brasserie.exe
rm -rf "$build/data" && cp -r "$stubs/data" "$build/data" && mkdir -p "$build/data/companion" "$build/data/launcher"
cp "$build/standin" "$build/data/client/Mixmaster.exe"
cp "$build/standin" "$build/data/companion/BrasserieMobilePC.exe"
cp "$build/standin" "$build/data/companion/BrasserieMobileRecovery.exe"
cp "$launcher" "$build/data/launcher/Brasserie-$(monodis --assembly "$launcher" | awk '/^Version:/ {print $2}').exe"
pkill -f 'stubs/server.py' || true
nohup python3 "$stubs/server.py" "$build/data" "$build/server.crt" "$build/server.key" > "$build/server.log" 2>&1 &
echo $! > "$build/server.pid"
for _ in $(seq 50); do curl -sf https://game-portal.example/launcher/manifest.json >/dev/null && exit 0; sleep 0.2; done
echo "the stand-in server did not start; see $build/server.log" >&2; exit 1
