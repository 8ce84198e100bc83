#!/bin/sh
# Stand-in package of the upgrade catalogue (stubs/servers): records that it ran, and with which arguments.
echo "com.syromex.repair $*" >> "$(dirname "$0")/installed.log"
