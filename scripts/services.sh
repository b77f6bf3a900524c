#!/usr/bin/env bash
# Installs (Debian packages) and starts the servers the program and its tests use, all on
# 127.0.0.1: PostgreSQL, MariaDB, Firebird 3, an SMTP sink and the exchange-rate stand-in.
# Every step is idempotent. TALNOMEX_RUN is the folder for their data (default /tmp/talnomex-run).
set -euo pipefail
RUN="${TALNOMEX_RUN:-/tmp/talnomex-run}"
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export DEBIAN_FRONTEND=noninteractive
mkdir -p "$RUN"; chmod 755 "$RUN"

port_up()   { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
wait_port() { for i in $(seq 60); do port_up $1 && return 0; sleep 1; done; echo "port $1 did not open" >&2; return 1; }
need()      { for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || return 0; done; return 1; }

if need postgresql mariadb-server mariadb-client firebird3.0-server firebird3.0-utils python3-aiosmtpd; then
  apt-get update -q
  echo "firebird3.0-server shared/firebird/sysdba_password/first_install password masterkey" | debconf-set-selections
  apt-get install -y -q --no-install-recommends postgresql mariadb-server mariadb-client \
    firebird3.0-server firebird3.0-utils python3-aiosmtpd poppler-utils
fi

# PostgreSQL: role talnomex (may create databases; the tests make one each and drop it WITH (FORCE),
# which on PostgreSQL 15 must also be allowed to stop an autovacuum worker there: pg_signal_backend).
port_up 5432 || service postgresql start
wait_port 5432
su postgres -c "psql -qc \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname='talnomex') THEN CREATE ROLE talnomex LOGIN CREATEDB PASSWORD 'talnomex'; END IF; END\\\$\\\$;\""
su postgres -c "psql -qc 'GRANT pg_signal_backend TO talnomex'"

# MariaDB: user talnomex over TCP (root logs in by socket only).
port_up 3306 || service mariadb start
wait_port 3306
mariadb -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'talnomex'@'%' IDENTIFIED BY 'talnomex';
CREATE USER IF NOT EXISTS 'talnomex'@'localhost' IDENTIFIED BY 'talnomex';
GRANT ALL PRIVILEGES ON *.* TO 'talnomex'@'%', 'talnomex'@'localhost';
SQL

# Firebird 3: SYSDBA/masterkey on 127.0.0.1:3050; a folder the server user may write to.
if ! port_up 3050; then
  sed -i 's/^#\?RemoteBindAddress = .*/RemoteBindAddress = 127.0.0.1/' /etc/firebird/3.0/firebird.conf
  service firebird3.0 start
fi
wait_port 3050
install -d -o firebird -g firebird -m 0770 "$RUN/fb"

# SMTP sink: every message lands as a file in $RUN/maildir/new.
if ! port_up 2525; then
  setsid nohup /usr/bin/aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/maildir" >"$RUN/aiosmtpd.log" 2>&1 &
fi
wait_port 2525
# Exchange-rate stand-in (stubs/exchange-rates): answers as open.er-api.com and api.frankfurter.dev.
if ! port_up 5081; then
  setsid nohup python3 "$ROOT/stubs/exchange-rates/server.py" 5081 >"$RUN/exchange-rates.log" 2>&1 &
fi
wait_port 5081
echo "services up (run folder $RUN)"
