#!/bin/bash
# Starts MariaDB as root over a data folder (created if new) and (re)loads the nvsite database and user from schema.sql and data.sql.
set -euo pipefail

if [ $# -ne 1 ]; then
  echo "usage: $0 <data folder>" >&2
  exit 2
fi
mkdir -p "$1"
dir=$(cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
sock="$dir/mysqld.sock"

sql() { mariadb --socket="$sock" --user=root --default-character-set=utf8mb4 "$@"; }
answers() { mariadb-admin --socket="$sock" --user=root ping >/dev/null 2>&1; }

if ! answers; then
  if [ ! -d "$dir/mysql" ]; then
    echo "Creating a new MariaDB data folder in $dir"
    mariadb-install-db --user=root --datadir="$dir" --skip-test-db --skip-name-resolve \
      --lower-case-table-names=1 >"$dir/install.log" 2>&1 \
      || { cat "$dir/install.log" >&2; echo "mariadb-install-db failed" >&2; exit 1; }
  fi
  echo "Starting MariaDB on 127.0.0.1:3306 (socket $sock)"
  setsid mariadbd --user=root --datadir="$dir" --socket="$sock" --port=3306 --bind-address=127.0.0.1 \
    --lower-case-table-names=1 --skip-name-resolve \
    --pid-file="$dir/mysqld.pid" --log-error="$dir/mysqld.log" </dev/null >>"$dir/mysqld.out" 2>&1 &
  pid=$!
  for _ in $(seq 1 60); do
    answers && break
    if ! kill -0 "$pid" 2>/dev/null; then
      tail -n 30 "$dir/mysqld.log" >&2 || true
      echo "MariaDB exited while starting" >&2
      exit 1
    fi
    sleep 1
  done
  if ! answers; then
    tail -n 30 "$dir/mysqld.log" >&2 || true
    echo "MariaDB did not answer within 60 seconds" >&2
    exit 1
  fi
fi

echo "Loading the nvsite database"
sql <<'SQL'
DROP DATABASE IF EXISTS nvsite;
CREATE DATABASE nvsite CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS 'nvsite'@'127.0.0.1' IDENTIFIED BY 'nvsite';
ALTER USER 'nvsite'@'127.0.0.1' IDENTIFIED BY 'nvsite';
GRANT ALL PRIVILEGES ON nvsite.* TO 'nvsite'@'127.0.0.1';
SQL
sql nvsite <"$here/schema.sql"
sql nvsite <"$here/data.sql"
echo "MariaDB is ready: Server=127.0.0.1;Port=3306;Database=nvsite;User ID=nvsite;Password=nvsite;"
