#!/usr/bin/env bash
# Certificat auto-signé du hub stand-in (localhost / 127.0.0.1), posé dans /etc/sytevex-hub
# (ou $SYTEVEX_HUB_CERT) et ajouté au magasin de confiance de la machine.
set -euo pipefail
dossier=${SYTEVEX_HUB_CERT:-/etc/sytevex-hub}
mkdir -p "$dossier"
if [ ! -s "$dossier/cert.pem" ] || [ ! -s "$dossier/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$dossier/key.pem" -out "$dossier/cert.pem" 2>/dev/null
fi
cp "$dossier/cert.pem" /usr/local/share/ca-certificates/sytevex-hub.crt
update-ca-certificates >/dev/null
