#!/bin/bash
# Runs a command inside the "privitec" namespace that stubs/start.sh made, trusting its test CA.
state=${PRIVITEC_STATE:-/tmp/privitec-state}
exec ip netns exec privitec env XDG_CONFIG_HOME="$state/config" DOTNET_CLI_TELEMETRY_OPTOUT=1 "$@"
