#!/usr/bin/env bash
# Stand-in harness, not part of the program. Runs COMMAND with the pseudo-terminal shim
# (stubs/ptyfix.c) preloaded, in a private mount namespace where /dev/null covers every
# /dev/ttyS*, so the port probe never writes to the machine's own console. With CO or RT
# first, the stand-in unit (stubs/unit.py) of that kind answers on /dev/ttyUSB0 meanwhile.
#   stubs/run.sh [CO|RT] COMMAND...
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
shim=$stubs/build/ptyfix.so
if [ ! -f "$shim" ] || [ "$stubs/ptyfix.c" -nt "$shim" ]; then
  mkdir -p "$stubs/build"
  gcc -shared -fPIC -o "$shim" "$stubs/ptyfix.c" -ldl
fi
unit=
if [ "$1" = CO ] || [ "$1" = RT ]; then
  python3 "$stubs/unit.py" "$1" /dev/ttyUSB0 &
  unit=$!
  shift
  while [ ! -L /dev/ttyUSB0 ] && kill -0 "$unit"; do sleep 0.1; done
fi
status=0
unshare -m --propagation private sh -c \
  'for t in /dev/ttyS*; do [ -e "$t" ] && mount --bind /dev/null "$t"; done; exec "$@"' \
  sh env LD_PRELOAD="$shim" "$@" || status=$?
if [ -n "$unit" ]; then
  kill "$unit"
  wait "$unit" || true
fi
exit $status
