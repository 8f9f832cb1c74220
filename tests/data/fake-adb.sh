#!/bin/sh
# Test stand-in for adb: logs each call beside itself and lists the devices file found there.
d=$(dirname "$0")
echo "$*" >> "$d/calls"
if [ "$1" = devices ]; then
  echo "List of devices attached"
  cat "$d/devices"
fi
