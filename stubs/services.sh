# Starts the stand-in services and sets their environment; source it: . stubs/services.sh
# PostgreSQL stands in for SQL Server (a data folder of its own, on a loopback port), Xvfb gives the
# wait form a display. Creates the databases amp (host tables and sample project), amp_lib, amp_users.
AMPSS_PGDATA=${AMPSS_PGDATA:-/tmp/ampss-pg}
AMPSS_PGPORT=${AMPSS_PGPORT:-55432}
_pgbin=/usr/lib/postgresql/15/bin
_ampsql="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/amp.sql"
if [ ! -s "$AMPSS_PGDATA/PG_VERSION" ]; then
  mkdir -p "$AMPSS_PGDATA" && chown postgres "$AMPSS_PGDATA"
  su postgres -c "$_pgbin/initdb -A trust -U postgres -D $AMPSS_PGDATA" >/dev/null
fi
su postgres -c "$_pgbin/pg_ctl status -D $AMPSS_PGDATA" >/dev/null ||
  su postgres -c "$_pgbin/pg_ctl start -w -D $AMPSS_PGDATA -l $AMPSS_PGDATA/log -o '-h 127.0.0.1 -p $AMPSS_PGPORT -k /tmp'" >/dev/null
_psql="psql -q -h 127.0.0.1 -p $AMPSS_PGPORT -U postgres"
for _db in amp amp_lib amp_users; do
  if [ -z "$($_psql -tAc "select 1 from pg_database where datname = '$_db'")" ]; then
    $_psql -c "create database $_db"
    if [ $_db = amp ]; then $_psql -d amp -v ON_ERROR_STOP=1 -f "$_ampsql"; fi
  fi
done
export AMPSS_DB="Host=127.0.0.1;Port=$AMPSS_PGPORT;Username=postgres;Database=amp"
export DISPLAY=${DISPLAY:-:99}
if ! kill -0 "$(cat /tmp/.X${DISPLAY#:}-lock 2>/dev/null)" 2>/dev/null; then
  rm -f /tmp/.X11-unix/X${DISPLAY#:}
  (Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 &)
  for _i in $(seq 50); do [ -S /tmp/.X11-unix/X${DISPLAY#:} ] && break; sleep 0.2; done
fi
