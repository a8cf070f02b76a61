#!/bin/bash
# Creates (or brings up to date) the master and company databases and the program's user.
# usage: db/setup.sh MASTERDB COMPANYDB [USER] [PASSWORD]   (runs as root through the socket)
set -e
MASTER=${1:?usage: setup.sh MASTERDB COMPANYDB [USER] [PASSWORD]}
COMPANY=${2:?usage: setup.sh MASTERDB COMPANYDB [USER] [PASSWORD]}
DBUSER=${3:-narnia}
DBPASS=${4:-narnia}
DIR=$(cd "$(dirname "$0")" && pwd)
SQL="mysql -uroot --default-character-set=utf8mb4"

if [ "$($SQL -N -e 'select @@lower_case_table_names')" = "0" ]; then
	echo "warning: the server runs with lower_case_table_names=0; the program's SQL needs 1 (see db/narnia.cnf)" >&2
fi

$SQL <<SQL
create database if not exists \`$MASTER\` default character set utf8mb4;
create database if not exists \`$COMPANY\` default character set utf8mb4;
create user if not exists '$DBUSER'@'localhost' identified by '$DBPASS';
create user if not exists '$DBUSER'@'127.0.0.1' identified by '$DBPASS';
alter user '$DBUSER'@'localhost' identified by '$DBPASS';
alter user '$DBUSER'@'127.0.0.1' identified by '$DBPASS';
grant all privileges on \`$MASTER\`.* to '$DBUSER'@'localhost', '$DBUSER'@'127.0.0.1';
grant all privileges on \`$COMPANY\`.* to '$DBUSER'@'localhost', '$DBUSER'@'127.0.0.1';
SQL

$SQL "$MASTER" < "$DIR/master.sql"
$SQL "$COMPANY" < "$DIR/company.sql"

# the default database server that registration places new account sets on
$SQL "$MASTER" <<SQL
insert into server (id, hostaddress, username, password, defaultdbname, port, isdefault)
values (1, '127.0.0.1', '$DBUSER', '$DBPASS', '$COMPANY', 3306, 1)
on duplicate key update hostaddress=values(hostaddress), username=values(username), password=values(password),
	defaultdbname=values(defaultdbname), port=values(port), isdefault=values(isdefault);
SQL
