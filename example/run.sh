#!/usr/bin/env bash
# Starts the example on a copy of the sample: host version $1 (default 3.5.16), then opens the
# missing project (8), the project with the device description (1), and exits, which exports into sample-run/out.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -nologo -v q > /dev/null
rm -rf sample-run && cp -r example/sample sample-run
dir=$(pwd)/sample-run
cd bin && HOME="$dir" xvfb-run -a mono Example.exe "${1:-3.5.16}" \
  "project=$dir/missing.project" "project=$dir/plant.project|destfolder=$dir/out|devdesc=$dir/controller.xml"
