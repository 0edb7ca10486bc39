# Sourced by test.sh and start-example.sh: installs what is missing (Mono, the host, PostgreSQL),
# starts PostgreSQL and creates the role that the tests and the example connect as.
set -euo pipefail

if [ "$(id -u)" -ne 0 ]; then SUDO=sudo; as_postgres="sudo -u postgres"; else SUDO=; as_postgres="runuser -u postgres --"; fi

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
command -v nginx >/dev/null || missing+=(nginx-light)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
    echo "Installing ${missing[*]}" >&2
    $SUDO apt-get update -q >&2
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}" >&2
fi

if [ -z "$(pg_lsclusters -h)" ]; then
    $SUDO pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main >&2
fi
read -r pg_version pg_cluster pg_status < <(pg_lsclusters -h | awk '{print $1, $2, $4}' | head -n 1)
if [ "$pg_status" != online ]; then
    $SUDO pg_ctlcluster "$pg_version" "$pg_cluster" start
fi

# Runs SQL as the database superuser.
pg_admin() { (cd /tmp && PGOPTIONS=--client-min-messages=warning $as_postgres psql -X -q -v ON_ERROR_STOP=1 "$@"); }

pg_admin -c "DO \$\$ BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'privobex') THEN CREATE ROLE privobex LOGIN PASSWORD 'privobex'; END IF; END \$\$;"

# Drops and creates a database owned by the privobex role.
pg_recreate_database() {
    pg_admin -c "DROP DATABASE IF EXISTS $1 WITH (FORCE);" -c "CREATE DATABASE $1 OWNER privobex;"
}
pg_connection_string() { echo "Host=127.0.0.1;Port=5432;Username=privobex;Password=privobex;Database=$1"; }
