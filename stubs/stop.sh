#!/bin/bash
# Stops what stubs/start.sh started (and a PRIVITECService left running), by pid, and removes the namespace.
state=${PRIVITEC_STATE:-/tmp/privitec-state}
for pidfile in "$state"/*.pid "$state"/config/privitec-scm/*.lock; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null
done
ip netns del privitec 2>/dev/null
rm -rf /etc/netns/privitec
exit 0
