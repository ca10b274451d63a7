#!/usr/bin/env bash
# Builds the service and its tests and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y mono-complete
fi
dotnet test tests/DCS_Sender_WEBAPI.Tests
