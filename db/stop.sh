#!/bin/bash
# Stops the MariaDB server that db/start.sh started over a data folder, through its socket.
set -euo pipefail

if [ $# -ne 1 ]; then
  echo "usage: $0 <data folder>" >&2
  exit 2
fi
sock="$(cd "$1" && pwd)/mysqld.sock"
if ! mariadb-admin --socket="$sock" --user=root ping >/dev/null 2>&1; then
  echo "MariaDB is not running over $1"
  exit 0
fi
mariadb-admin --socket="$sock" --user=root shutdown
echo "MariaDB stopped"
