#!/bin/bash
# Builds and runs the project here. "bash run.sh test": install what is missing, build, start MariaDB,
# run every test, print "N passed, N failed". "bash run.sh start": start MariaDB, the update site on
# 127.0.0.1:8091 and a copy of site/ on http://127.0.0.1:8090/ (Ctrl-C stops the site).
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
export MONO_IOMAP=all

install() {
  missing=()
  command -v mono >/dev/null || missing+=(mono-devel)
  command -v mariadbd >/dev/null || missing+=(mariadb-server)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
  fi
}

build() {
  dotnet build tests/NVEngine.Tests -v q -nologo
}

case "${1:-}" in
  test)
    install
    build
    bash db/start.sh run/db
    trap 'bash db/stop.sh run/db >/dev/null' EXIT
    runner=$(find "$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')" -path '*xunit.runner.console/2.9.3/tools/net48/xunit.console.exe' | head -n 1)
    set +e
    mono "$runner" tests/NVEngine.Tests/bin/Debug/net48/NVEngine.Tests.dll -noshadow -xml run/results.xml | tee run/test.log
    code=${PIPESTATUS[0]}
    set -e
    python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("run/results.xml").getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", "0"))))
PY
    exit $code
    ;;
  start)
    install
    build
    bash db/start.sh run/db
    rm -rf run/site && cp -a site run/site && mkdir -p run/site/bin && cp src/bin/Debug/net48/*.dll run/site/bin/
    webhost=stubs/WebHost/bin/Debug/net48/WebHost.exe
    mono "$webhost" stubs/UpdateServer 8091 &
    trap 'kill %1; bash db/stop.sh run/db' EXIT
    echo "Open http://127.0.0.1:8090/index.html"
    # Mono 6.8 now and then aborts the host while the site restarts; then it starts again on the same folder.
    while true; do
      code=0
      mono "$webhost" run/site 8090 || code=$?
      case $code in
        134|139) echo "The web host aborted (exit $code); starting it again" ;;
        *) exit $code ;;
      esac
    done
    ;;
  *)
    echo "usage: bash run.sh test|start" >&2
    exit 2
    ;;
esac
