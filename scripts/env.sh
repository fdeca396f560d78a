# Sourced by the scripts: where Mono finds the stand-ins (stubs/) and where their state lives.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export CYVAVO_STATE=${CYVAVO_STATE:-$ROOT/.run}
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=$CYVAVO_STATE/registry
export MONO_PATH=$ROOT/stubs/System.Management/bin
export LD_LIBRARY_PATH=$ROOT/stubs/msi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$ROOT/stubs/netsh:$PATH
# LocalApplicationData, where the Get*AppSettings actions keep their snapshots (IBR/installer).
export XDG_DATA_HOME=$CYVAVO_STATE/appdata
export KRB5_CONFIG=$CYVAVO_STATE/krb5/krb5.conf
export KRB5CCNAME=FILE:$CYVAVO_STATE/krb5/ccache
export CYVAVO_SQL_PORT=${CYVAVO_SQL_PORT:-14330}
export CYVAVO_SQL_INSTANCE=${CYVAVO_SQL_INSTANCE:-CYVAVO}
export CYVAVO_SQL_SA_PASSWORD=${CYVAVO_SQL_SA_PASSWORD:-Sa-Pass1}
export CYVAVO_KDC_PORT=${CYVAVO_KDC_PORT:-8088}
