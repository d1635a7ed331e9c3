#!/usr/bin/env bash
# Builds src/, stubs/ and tests/, then runs the tests under Mono inside a network namespace of
# their own (as root), with HOME pointed at a fresh temp folder. See README.md.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/ConnectivitySender.Tests -nologo -v quiet
x86_64-w64-mingw32-gcc -O2 -Wall -Werror -shared -o stubs/SenderEngine/SenderEngine.dll \
	stubs/SenderEngine/SenderEngine.c -lws2_32 -Wl,--kill-at

ns="cstest-$$"
home=$(mktemp -d)
cleanup() { ip netns delete "$ns" 2>/dev/null || true; rm -rf "$home"; }
trap cleanup EXIT
ip netns add "$ns"
ip -n "$ns" link add veth0 type veth peer name veth1
ip -n "$ns" addr add 10.77.0.1/24 dev veth0
for dev in lo veth0 veth1; do ip -n "$ns" link set "$dev" up; done

ip netns exec "$ns" env HOME="$home" DOTNET_CLI_HOME="$home" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" \
	DOTNET_NOLOGO=1 dotnet test tests/ConnectivitySender.Tests --no-build -nologo
