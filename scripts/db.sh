#!/usr/bin/env bash
# Test database: PostgreSQL 15 behind the SQL Server stand-in (stubs/SqlServerStandIn), which speaks
# TDS to SqlClient on 127.0.0.1:1433 and is not the real server.
#   scripts/db.sh start   install what is missing, start PostgreSQL, create belrabex afresh,
#                         build and start the stand-in, apply sql/schema.sql through it
#   scripts/db.sh stop    stop the stand-in and PostgreSQL
#   scripts/db.sh run CMD...   start, run CMD, stop; exits with CMD's status
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
STUB="$ROOT/stubs/SqlServerStandIn"
DLL="$STUB/bin/Release/net10.0/SqlServerStandIn.dll"
PORT=1433
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
export STANDIN_PG="Host=127.0.0.1;Port=5432;Username=postgres;Password=standin;Database=belrabex"

stop_standin() {
  if [ -f "$RUN/standin.pid" ]; then
    local pid; pid="$(cat "$RUN/standin.pid")"
    if kill -0 "$pid" 2>/dev/null; then
      kill "$pid"
      for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    rm -f "$RUN/standin.pid"
  fi
}

psql_pg() { su postgres -c "psql -qX -v ON_ERROR_STOP=1 $*" >/dev/null; }

start() {
  local pkgs=()
  dpkg -s postgresql-15 >/dev/null 2>&1 || pkgs+=(postgresql-15)
  command -v mono >/dev/null 2>&1 || pkgs+=(mono-devel)
  if [ ${#pkgs[@]} -gt 0 ]; then
    echo "installing ${pkgs[*]}"
    apt-get update -qq >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${pkgs[@]}" >/dev/null
  fi
  mkdir -p "$RUN"
  stop_standin
  pg_ctlcluster 15 main start >/dev/null 2>&1 || true
  for _ in $(seq 50); do pg_isready -q -h 127.0.0.1 && break; sleep 0.2; done
  psql_pg "-c \"ALTER USER postgres PASSWORD 'standin'\""
  psql_pg "-c 'DROP DATABASE IF EXISTS belrabex WITH (FORCE)' -c 'CREATE DATABASE belrabex'"
  if ! dotnet build "$STUB" -c Release -nologo -v q >"$RUN/standin-build.log" 2>&1; then
    cat "$RUN/standin-build.log"; exit 1
  fi
  nohup dotnet "$DLL" --port "$PORT" >"$RUN/standin.log" 2>&1 &
  echo $! >"$RUN/standin.pid"
  for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break
    kill -0 "$(cat "$RUN/standin.pid")" 2>/dev/null || { cat "$RUN/standin.log"; exit 1; }
    sleep 0.2
  done
  dotnet "$DLL" --init "$ROOT/sql/schema.sql"
  echo "SQL Server stand-in on 127.0.0.1:$PORT (database belrabex, log $RUN/standin.log)"
}

stop() {
  stop_standin
  pg_ctlcluster 15 main stop >/dev/null 2>&1 || true
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  run)
    shift; [ $# -gt 0 ] || { echo "usage: $0 run CMD..." >&2; exit 2; }
    trap stop EXIT
    start
    "$@" ;;
  *) echo "usage: $0 start|stop|run CMD..." >&2; exit 2 ;;
esac
