#!/bin/bash
# Installs what is missing, starts PostgreSQL/PostGIS on 127.0.0.1 with a test database,
# builds everything and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-devel)
[ -d /usr/lib/postgresql/15/bin ] || need+=(postgresql-15)
[ -f /usr/share/postgresql/15/extension/postgis.control ] || need+=(postgresql-15-postgis-3)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

export GISQ_PG_HOST=${GISQ_PG_HOST:-127.0.0.1} GISQ_PG_PORT=${GISQ_PG_PORT:-5432}
export GISQ_PG_USER=${GISQ_PG_USER:-postgres} GISQ_PG_PASSWORD=${GISQ_PG_PASSWORD:-postgres} GISQ_PG_DATABASE=${GISQ_PG_DATABASE:-gisq_test}
pg_lsclusters -h | grep -q "^15 *main" || pg_createcluster 15 main >/dev/null
pg_ctlcluster 15 main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h "$GISQ_PG_HOST" -p "$GISQ_PG_PORT" && break; sleep 1; done
su postgres -c "psql -q -p $GISQ_PG_PORT -c \"ALTER USER $GISQ_PG_USER PASSWORD '$GISQ_PG_PASSWORD'\""
su postgres -c "psql -q -p $GISQ_PG_PORT -c 'DROP DATABASE IF EXISTS $GISQ_PG_DATABASE'"
su postgres -c "psql -q -p $GISQ_PG_PORT -c 'CREATE DATABASE $GISQ_PG_DATABASE'"
su postgres -c "psql -q -p $GISQ_PG_PORT -d $GISQ_PG_DATABASE -c 'CREATE EXTENSION postgis'"

dotnet build GISquirrel.sln -c Release -nologo -v q

export MONO_IOMAP=all
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path "*net472*" | head -1)
set +e
mono "$runner" tests/bin/Release/net48/Seldanix.GISquirrel.Tests.dll -noshadow -parallel none -xml /tmp/gisq-tests.xml
rc=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('/tmp/gisq-tests.xml').getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $rc
