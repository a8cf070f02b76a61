#!/bin/bash
# Starts the site on this machine: ./start.sh [PORT]  (default 8080)
# MariaDB (if not running), the master and company databases, the build, then the web host.
set -e
cd "$(dirname "$0")"
PORT="${1:-8080}"

# the server settings the program's SQL needs (db/narnia.cnf); restart a running server that lacks them
if ! cmp -s db/narnia.cnf /etc/mysql/mariadb.conf.d/99-narnia.cnf; then
	cp db/narnia.cnf /etc/mysql/mariadb.conf.d/99-narnia.cnf
	mysqladmin ping >/dev/null 2>&1 && { service mariadb stop >/dev/null 2>&1 || mysqladmin -uroot shutdown; }
fi
if ! mysqladmin ping >/dev/null 2>&1; then
	service mariadb start >/dev/null 2>&1 || { mysqld_safe >/dev/null 2>&1 & }
	for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
bash db/setup.sh narniamaster narnia
dotnet build Narnia.sln -c Debug -nologo -v q

export MONO_IOMAP=all
echo "first screen: http://127.0.0.1:$PORT/Home/Try.gspx"
exec mono web/bin/WebHost.exe web "http://127.0.0.1:$PORT/"
