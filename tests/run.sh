#!/usr/bin/env bash
# Builds PeltaVel and runs its tests. Where PostgreSQL or MariaDB is missing or stopped, it
# installs it (Debian packages) and starts it on this machine, then creates the test databases.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v mariadbd >/dev/null || need+=(mariadb-server)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# PostgreSQL on 127.0.0.1:5432, user postgres.
pg_version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$pg_version main" || pg_createcluster "$pg_version" main >/dev/null
pg_lsclusters -h | grep "^$pg_version main" | grep -q online || pg_ctlcluster "$pg_version" main start
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'peltavel'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'peltavel_test'\"" | grep -q 1 \
    || su postgres -c "createdb peltavel_test"

# MariaDB on 127.0.0.1:3306, user peltavel.
if ! mariadb-admin ping --silent 2>/dev/null; then
    service mariadb start >/dev/null
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS peltavel_test;
    CREATE USER IF NOT EXISTS 'peltavel'@'localhost' IDENTIFIED BY 'peltavel';
    CREATE USER IF NOT EXISTS 'peltavel'@'127.0.0.1' IDENTIFIED BY 'peltavel';
    GRANT ALL ON *.* TO 'peltavel'@'localhost';
    GRANT ALL ON *.* TO 'peltavel'@'127.0.0.1';"

dotnet test tests/PeltaVel.Tests/PeltaVel.Tests.csproj "$@"
