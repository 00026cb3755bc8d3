#!/bin/sh
# Installs what is missing, starts MariaDB, creates the report database and runs the tests.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v pdftotext >/dev/null || ! command -v mariadb >/dev/null || ! odbcinst -q -d -n "MariaDB Unicode" >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mariadb-server odbc-mariadb unixodbc poppler-utils
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS reports;
CREATE OR REPLACE USER 'reporter'@'localhost' IDENTIFIED BY 'secret';
GRANT ALL ON reports.* TO 'reporter'@'localhost';
CREATE TABLE IF NOT EXISTS reports.Orders (Id INT);
CREATE TABLE IF NOT EXISTS reports.OrderLines (Id INT);
SQL
dotnet test tests
