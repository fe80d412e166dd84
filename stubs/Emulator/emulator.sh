#!/bin/sh
# Stand-in for an emulator executable (EmulatorProfile.ExePath), for tests: not an emulator.
# Writes the arguments it was started with, one per line, to emulator-args.txt beside itself.
out="$(dirname "$0")/emulator-args.txt"
printf '%s\n' "$@" > "$out.tmp" && mv "$out.tmp" "$out"
