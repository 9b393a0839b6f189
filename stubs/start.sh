#!/usr/bin/env bash
# Starts what the API and its tests need on this machine: PostgreSQL, s3rver (object storage),
# maildev (SMTP) and the Stripe/SMS stand-in. Safe to run again: what already answers is left alone.
set -e
cd "$(dirname "$0")"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 120); do up "$1" && return 0; sleep 1; done; echo "port $1 did not answer" >&2; exit 1; }
mkdir -p .run
up 5432 || pg_ctlcluster 15 main start
wait_for 5432
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
[ -d node_modules ] || npm ci --no-audit --no-fund
if ! up 4568; then
  mkdir -p .run/s3
  nohup npx s3rver -d .run/s3 -a 127.0.0.1 -p 4568 --configure-bucket ez-prms-bucket > .run/s3rver.log 2>&1 &
fi
if ! up 1025; then
  nohup npx maildev -s 1025 -w 1080 --ip 127.0.0.1 > .run/maildev.log 2>&1 &
fi
if ! up 5005; then
  dotnet build StandIn -o .run/standin > .run/standin-build.log
  nohup dotnet .run/standin/StandIn.dll --urls http://127.0.0.1:5005 > .run/standin.log 2>&1 &
fi
for port in 5432 4568 1025 1080 5005; do wait_for $port; done
