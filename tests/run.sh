#!/usr/bin/env bash
# Publishes the service where LinuxPaths expects it, builds the tests and runs them, as root,
# inside a network namespace of their own: the tunnels they bring up never touch this machine's network.
set -euo pipefail
cd "$(dirname "$0")/.."

# Where systemd is not running, its stand-in in stubs/ takes systemctl's place for the service commands
[ -d /run/systemd/system ] || install -m 755 stubs/systemctl /usr/local/sbin/systemctl

dotnet publish src -c Release -o /opt/melviren/2025.3.0-Tunnel
dotnet build tests

namespace=melviren-tests-$$
ip netns add "$namespace"
trap 'ip netns pids "$namespace" | xargs -r kill; ip netns delete "$namespace"' EXIT
ip netns exec "$namespace" ip link set lo up
ip netns exec "$namespace" dotnet test tests --no-build
