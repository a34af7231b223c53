#!/bin/bash
# Starts the page on http://127.0.0.1:8080/accountblockrequest.aspx with its stand-ins:
# stubs/sqlserver.py (WebAdmin SQL Server, 127.0.0.1:1433), stubs/tradingserver.py (trading back-end,
# 127.0.0.1:8091), fastcgi-mono-server4 (127.0.0.1:9000) and nginx in front of it. Ctrl-C stops them all.
# Usage: ./start.sh [web root, default src] [sessions file, default stubs/sessions.txt]
cd "$(dirname "$0")"
root=$(realpath "${1:-src}")
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 -u stubs/sqlserver.py &
python3 -u stubs/tradingserver.py "${2:-stubs/sessions.txt}" &
fastcgi-mono-server4 --applications=/:"$root" --socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf &
wait
