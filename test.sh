#!/usr/bin/env bash
# Starts the stand-ins (stubs/start.sh, which installs what is missing), loads the
# test data, runs the tests under Mono and stops the stand-ins it started.
set -e
cd "$(dirname "$0")"
bash stubs/start.sh
trap 'kill $(cat stubs/pids) 2>/dev/null; rm -f stubs/pids' EXIT
PGPASSWORD=dcs psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U dcs -d ICSDB -f tests/reports.sql
dotnet test tests/DCS_Sender_WEBAPI.Tests
