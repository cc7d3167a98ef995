#!/usr/bin/env bash
# Stand-in for the Windows sign-in of integrated security: a throw-away MIT Kerberos realm on
# loopback from Debian's packages, with a user that holds a ticket and the service principal of
# the SQL Server stand-in's fixed port (STUB_KERBEROS_PORT, 14331 unless set). It runs the given
# command with KRB5_CONFIG and KRB5CCNAME set, then stops the KDC. The stub does not check tickets.
# Usage: bash stubs/kerberos-realm.sh <command...>
set -euo pipefail
export STUB_KERBEROS_PORT=${STUB_KERBEROS_PORT:-14331}
kdc_port=${KDC_PORT:-18888}
realm=STUB.TEST
if ! command -v krb5kdc >/dev/null || ! command -v kinit >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user >/dev/null
fi

dir=$(mktemp -d)
cat > "$dir/krb5.conf" <<EOF
[libdefaults]
  default_realm = $realm
  dns_lookup_kdc = false
  dns_lookup_realm = false
  rdns = false
[realms]
  $realm = {
    kdc = 127.0.0.1:$kdc_port
  }
EOF
cat > "$dir/kdc.conf" <<EOF
[kdcdefaults]
  kdc_ports = $kdc_port
  kdc_tcp_ports = $kdc_port
[realms]
  $realm = {
    database_name = $dir/principal
    key_stash_file = $dir/stash
    acl_file = $dir/kadm5.acl
  }
EOF
export KRB5_CONFIG=$dir/krb5.conf KRB5_KDC_PROFILE=$dir/kdc.conf KRB5CCNAME=FILE:$dir/ccache
kdb5_util create -s -r $realm -P stub-master >/dev/null
kadmin.local -q "addprinc -pw stub-tester tester" >/dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$STUB_KERBEROS_PORT" >/dev/null 2>&1
krb5kdc -P "$dir/kdc.pid"
trap 'kill "$(cat "$dir/kdc.pid")" 2>/dev/null; rm -rf "$dir"' EXIT
echo stub-tester | kinit tester >/dev/null
"$@"
