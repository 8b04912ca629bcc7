#!/usr/bin/env bash
# Stand-in for Active Directory: loads directory.ldif into a fresh slapd on ldap://127.0.0.1:3890/
# (data in stubs/directory/, which git ignores). Running it again restarts it with the sample.
set -e
cd "$(dirname "$0")"
[ -f directory/slapd.pid ] && kill "$(cat directory/slapd.pid)" 2>/dev/null && sleep 1
rm -rf directory && mkdir -p directory/data
slapadd -f slapd.conf -l directory.ldif
slapd -f slapd.conf -h ldap://127.0.0.1:3890/
for i in $(seq 50); do
    ldapsearch -x -H ldap://127.0.0.1:3890/ -b DC=example,DC=com -s base >/dev/null 2>&1 && exit 0
    sleep 0.2
done
echo "slapd did not start" >&2; exit 1
