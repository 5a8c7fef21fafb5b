#!/usr/bin/env bash
# ./run.sh test  : Firebird + baza noua + stand-in ANAF, apoi testele
# ./run.sh start : Firebird + stand-in ANAF, apoi programul (pana la Ctrl-C)
set -euo pipefail
cd "$(dirname "$0")"
DATA_DIR=/var/lib/firebird/3.0/data
TOKEN=token-stub-efactura-2026   # tokenul acceptat de stand-in; codat in stubs/settingsToken.ini

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

firebird() {
    if ! command -v isql-fb >/dev/null; then
        apt-get update -q
        DEBIAN_FRONTEND=noninteractive apt-get install -y -q firebird3.0-server
    fi
    if ! listening 3050; then
        mkdir -p /run/firebird3.0
        chown firebird:firebird /run/firebird3.0
        su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
        for _ in $(seq 30); do listening 3050 && break; sleep 1; done
    fi
    # parola SYSDBA pusa de pachet -> masterkey (implicitul parola_db)
    if ! gsec -user SYSDBA -password masterkey -display SYSDBA >/dev/null 2>&1; then
        . /etc/firebird/3.0/SYSDBA.password
        gsec -user SYSDBA -password "$ISC_PASSWORD" -modify SYSDBA -pw masterkey
    fi
    sed -i 's/^ISC_PASSWORD=.*/ISC_PASSWORD="masterkey"/' /etc/firebird/3.0/SYSDBA.password
}

create_db() {
    rm -f "$1"
    echo "create database 'localhost:$1' default character set UTF8;" | isql-fb -b -q -user SYSDBA -password masterkey
    isql-fb -b -q -user SYSDBA -password masterkey -i src/schema.sql "localhost:$1"
}

stub() {
    touch -d '1 day ago' stubs/facturi/*.xml   # data_creare a mesajelor, in intervalul cerut de program
    python3 stubs/anaf_stub.py "$1" stubs/facturi "$TOKEN" 2 &
    STUB_PID=$!
    trap 'kill $STUB_PID 2>/dev/null || true' EXIT
    for _ in $(seq 30); do listening "$1" && return; sleep 0.2; done
    echo "stand-in ANAF nu porneste" >&2; exit 1
}

case "${1:-}" in
    test)
        firebird
        create_db "$DATA_DIR/efactura_test.fdb"
        stub 18088
        dotnet test tests/EfacturaDownloadJob.Tests
        ;;
    start)
        firebird
        [ -f "$DATA_DIR/efactura.fdb" ] || create_db "$DATA_DIR/efactura.fdb"
        stub 18089
        dotnet build src -o src/bin/run
        cp stubs/settings.ini stubs/settingsToken.ini src/bin/run/
        dotnet src/bin/run/EfacturaDownloadJob.dll
        ;;
    *)
        echo "folosire: ./run.sh test | ./run.sh start" >&2; exit 2
        ;;
esac
