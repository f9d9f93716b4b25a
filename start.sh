#!/usr/bin/env bash
# Builds everything and starts the app with the stand-ins from stubs/: the control plane on
# 127.0.0.1:18090 (its console goes to $state/control-plane.log) and the service manager helper,
# which starts the tunnel service stand-in when Install Service is clicked. Settings already in the
# environment win over these defaults. The control plane stops when the app exits.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
state="${TMPDIR:-/tmp}/jalnoria-try"
mkdir -p "$state"
dotnet build "$root/JalnoRia.slnx" -nologo -v q

export JALNORIA_CONTROL_PLANE_URL="${JALNORIA_CONTROL_PLANE_URL:-http://127.0.0.1:18090}"
export JALNORIA_POLICY_KEYS_FILE="${JALNORIA_POLICY_KEYS_FILE:-$state/policy-public-keys.json}"
export JALNORIA_SERVICE_HELPER="${JALNORIA_SERVICE_HELPER:-$root/stubs/service-helper}"
rm -f "$JALNORIA_POLICY_KEYS_FILE"
dotnet "$root/stubs/ControlPlane/bin/Debug/net10.0/ControlPlane.dll" \
  --urls "$JALNORIA_CONTROL_PLANE_URL" --token "${JALNORIA_ENROLLMENT_TOKEN:-try-token}" \
  >"$state/control-plane.log" 2>&1 &
control_plane=$!
trap 'kill $control_plane 2>/dev/null' EXIT
for _ in $(seq 100); do [[ -s $JALNORIA_POLICY_KEYS_FILE ]] && break; sleep 0.1; done

dotnet "$root/src/bin/Debug/net10.0/JalnoRia.Corp.Mac.dll"
