#!/usr/bin/env bash
# Réseau de test isolé : les appareils SNMP simulés (un snmpd de Debian par appareil, configs dans stubs/snmpd/)
# vivent dans l'espace de noms réseau sytevex-devices, reliés par une paire veth à sytevex-agent, où tournent
# l'agent et les tests. Lien privé 10.77.0.0/29, boucle locale dans chacun, aucune route par défaut.
#
#   bash stubs/reseau-test.sh up      # (re)crée les espaces de noms et démarre les appareils
#   bash stubs/reseau-test.sh down    # arrête les appareils et supprime tout
#   ip netns exec sytevex-agent COMMANDE   # lance une commande côté agent
#
# Appareils (noms dans /etc/netns/sytevex-agent/hosts, vus comme /etc/hosts côté agent) :
#   10.77.0.2 onduleur     v2c « lecture-ups »
#   10.77.0.3 imprimante   v2c « public »
#   10.77.0.4 commutateur  v2c « lecture-reseau » ; v3 authPriv « inventaire » SHA « auth-inventaire »
#                          AES « priv-inventaire » (et d'autres utilisateurs v3 : voir commutateur.conf)
# Exige root, iproute2, snmpd (apt-get install snmpd snmp).
set -euo pipefail

NS_AGENT=sytevex-agent
NS_APPAREILS=sytevex-devices
IP_AGENT=10.77.0.1
PREFIXE=29
APPAREILS=(onduleur=10.77.0.2 imprimante=10.77.0.3 commutateur=10.77.0.4)
CONFS=$(cd "$(dirname "$0")/snmpd" && pwd)
ETAT=/run/sytevex-snmpd

down() {
    # Seuls les snmpd lancés par « up » sont arrêtés, par leur pid.
    for f in "$ETAT"/*/snmpd.pid; do
        [ -f "$f" ] || continue
        pid=$(cat "$f")
        kill "$pid" 2>/dev/null || continue
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    done
    ip netns del "$NS_AGENT" 2>/dev/null || true
    ip netns del "$NS_APPAREILS" 2>/dev/null || true
    rm -rf "$ETAT" "/etc/netns/$NS_AGENT"
}

up() {
    down
    command -v snmpd >/dev/null || { echo "snmpd absent : apt-get install -y snmpd snmp" >&2; exit 1; }
    ip netns add "$NS_AGENT"
    ip netns add "$NS_APPAREILS"
    ip link add svx-agent netns "$NS_AGENT" type veth peer name svx-devices netns "$NS_APPAREILS"
    ip -n "$NS_AGENT" link set lo up
    ip -n "$NS_APPAREILS" link set lo up
    ip -n "$NS_AGENT" addr add "$IP_AGENT/$PREFIXE" dev svx-agent
    for a in "${APPAREILS[@]}"; do
        ip -n "$NS_APPAREILS" addr add "${a#*=}/$PREFIXE" dev svx-devices
    done
    ip -n "$NS_AGENT" link set svx-agent up
    ip -n "$NS_APPAREILS" link set svx-devices up

    # Résolution de noms côté agent : ce fichier hosts, et un DNS sur la boucle locale (où rien n'écoute).
    mkdir -p "/etc/netns/$NS_AGENT"
    {
        echo "127.0.0.1 localhost"
        echo "::1 localhost"
        echo "$IP_AGENT agent"
        for a in "${APPAREILS[@]}"; do echo "${a#*=} ${a%%=*}"; done
    } > "/etc/netns/$NS_AGENT/hosts"
    echo "nameserver 127.0.0.1" > "/etc/netns/$NS_AGENT/resolv.conf"

    for a in "${APPAREILS[@]}"; do
        nom=${a%%=*}
        mkdir -p "$ETAT/$nom"
        ip netns exec "$NS_APPAREILS" env MIBS= SNMP_PERSISTENT_DIR="$ETAT/$nom" \
            snmpd -C -c "$CONFS/$nom.conf" -Lf "$ETAT/$nom/snmpd.log" -p "$ETAT/$nom/snmpd.pid" "udp:${a#*=}:161"
    done
    # Attendre que les trois agents écoutent.
    for _ in $(seq 50); do
        [ "$(ip netns exec "$NS_APPAREILS" ss -Hlun 'sport = :161' | wc -l)" -ge "${#APPAREILS[@]}" ] && break
        sleep 0.1
    done

    echo "agent       $IP_AGENT/$PREFIXE  (espace de noms $NS_AGENT)"
    for a in "${APPAREILS[@]}"; do printf '%-11s %s/%s  (snmpd, %s)\n' "${a%%=*}" "${a#*=}" "$PREFIXE" "$NS_APPAREILS"; done
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    *) echo "usage : $0 up|down" >&2; exit 2 ;;
esac
