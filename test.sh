#!/bin/sh
# Builds the library, its tests and the modem-line stand-in, and runs the tests with the
# stand-in preloaded (serial tests need socat).
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/modem_lines.so stubs/modem_lines.c -ldl
LD_PRELOAD="$PWD/stubs/modem_lines.so" dotnet test tests/SolviVia.Tests
