# Sourced by test.sh and start.sh: installs what this machine lacks (Debian's mono-complete, xvfb, xauth,
# socat, gcc), then builds the serial shim (stubs/ptyshim.c) into stubs/bin/libptyshim.so.
missing=""
for tool in mono:mono-complete xvfb-run:xvfb xauth:xauth socat:socat gcc:gcc; do
    command -v "${tool%%:*}" >/dev/null || missing="$missing ${tool#*:}"
done
if [ -n "$missing" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null || exit 1
fi
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$stubs/bin"
gcc -shared -fPIC -O2 -o "$stubs/bin/libptyshim.so" "$stubs/ptyshim.c" -ldl || exit 1
export PTYSHIM="$stubs/bin/libptyshim.so"
