#!/usr/bin/env bash
# The README's test command: installs what is missing, points the services' host names at this
# machine, then builds and runs the tests under Mono. Run it as root from anywhere in the checkout.
set -e
cd "$(dirname "$0")/.."
packages="mono-devel libmono-sqlite4.0-cil libsqlite3-0 python3-pyftpdlib"
if ! dpkg -s $packages >/dev/null 2>&1; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
hosts="127.0.0.1 sessions.example logs.example ws-check.example crm-service.example"
grep -qxF "$hosts" /etc/hosts || echo "$hosts" >> /etc/hosts
MONO_IOMAP=all dotnet test tests
