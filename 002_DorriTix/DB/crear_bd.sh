#!/bin/bash
# crear_bd.sh: installs and starts Firebird 3 (Debian), sets SYSDBA's password to masterkey
# and (re)creates the DorriTix database from DBTPV.sql.
#   usage (as root): crear_bd.sh [/ruta/DBTPV.FDB]   default /var/lib/firebird/3.0/data/DBTPV.FDB
set -euo pipefail

DB="${1:-/var/lib/firebird/3.0/data/DBTPV.FDB}"
DIR="$(cd "$(dirname "$0")" && pwd)"
CLAVE=masterkey
PWFILE=/etc/firebird/3.0/SYSDBA.password

if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q firebird3.0-server firebird3.0-utils
fi

escucha() { (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; }
if ! escucha; then
    install -d -o firebird -g firebird /run/firebird3.0
    runuser -u firebird -- /usr/sbin/fbguard -daemon -forever
    for _ in $(seq 1 30); do escucha && break; sleep 1; done
    escucha || { echo "Firebird no escucha en 127.0.0.1:3050" >&2; exit 1; }
fi

isql() { isql-fb -q -ch UTF8 -user SYSDBA -password "$1" "${@:2}"; }

# A file-free check of the password: the services manager answers only to a valid login.
prueba() { fbsvcmgr 127.0.0.1/3050:service_mgr -user SYSDBA -password "$1" -info_server_version >/dev/null 2>&1; }
if ! prueba "$CLAVE"; then
    ACTUAL="$(sed -n 's/^ISC_PASSWORD="\?\([^"]*\)"\?$/\1/p' "$PWFILE")"
    prueba "$ACTUAL" || { echo "No se conoce la clave de SYSDBA (ver $PWFILE)" >&2; exit 1; }
    TMP="/var/lib/firebird/3.0/data/clave_$$.fdb"
    isql "$ACTUAL" <<EOF
CREATE DATABASE '127.0.0.1/3050:$TMP';
ALTER USER SYSDBA PASSWORD '$CLAVE';
COMMIT;
DROP DATABASE;
EOF
    sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$CLAVE\"/" "$PWFILE"
fi

mkdir -p "$(dirname "$DB")"
runuser -u firebird -- test -w "$(dirname "$DB")" || chown firebird:firebird "$(dirname "$DB")"
if [ -e "$DB" ]; then
    echo "DROP DATABASE;" | isql "$CLAVE" "127.0.0.1/3050:$DB" 2>/dev/null || rm -f "$DB"
fi
echo "CREATE DATABASE '127.0.0.1/3050:$DB' PAGE_SIZE 8192 DEFAULT CHARACTER SET UTF8;" | isql "$CLAVE"
isql "$CLAVE" -bail -i "$DIR/DBTPV.sql" "127.0.0.1/3050:$DB"
echo "Base creada: 127.0.0.1/3050:$DB (SYSDBA/$CLAVE)"
