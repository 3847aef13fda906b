#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout.
# Installs and starts what the tests need, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."

# Stand-ins for outside services (README, "Stand-ins"); each is stopped when this script ends.
standins="$(mktemp -d)"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$standins"' EXIT
wait_port() { for _ in $(seq 1 50); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "port $1 did not open" >&2; return 1; }
# A stand-in's port that already answers belongs to another run, whose servers would be tested instead.
for port in 4568 10000 5080 2121 2990 2222; do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "port $port is taken: is another tests/run.sh running?" >&2; exit 1; fi
done

# Amazon S3, S3-compatible and Backblaze B2: npm s3rver, bucket "mirito", key S3RVER / S3RVER.
# Azure Blob: npm azurite, its well-known development account, reached by a connection string.
# s3rver makes a listing's continuation token with DES, which Node's OpenSSL 3 keeps in its legacy provider.
npm install --silent --no-save --no-audit --no-fund --prefix "$standins/npm" s3rver@3.7.1 azurite@3.35.0 >/dev/null
node --openssl-legacy-provider "$standins/npm/node_modules/s3rver/bin/s3rver.js" -d "$standins/s3" -a 127.0.0.1 -p 4568 \
  --configure-bucket mirito --no-vhost-buckets --silent &
pids+=($!)
wait_port 4568
export MIRITO_TEST_S3=http://127.0.0.1:4568/mirito
node "$standins/npm/node_modules/azurite/dist/src/blob/main.js" --blobHost 127.0.0.1 --blobPort 10000 \
  --skipApiVersionCheck --loose --inMemoryPersistence --disableTelemetry --silent >/dev/null &
pids+=($!)
wait_port 10000
export MIRITO_TEST_AZURE="DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;"

# Google Drive, Dropbox, OneDrive (Business), Box, Yandex.Disk and their token endpoints.
python3 stubs/cloud_api.py "$standins/cloud" 5080 >/dev/null &
pids+=($!)
wait_port 5080
export MIRITO_CLOUD_API=http://127.0.0.1:5080

# FTP and FTPS (stubs/ftp_server.py on Debian python3-pyftpdlib), SFTP (Debian openssh-server,
# a local user with a password).
if ! /usr/bin/python3 -c "import pyftpdlib, OpenSSL" 2>/dev/null || [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-pyftpdlib python3-openssl openssh-server >/dev/null
fi
mkdir -p "$standins/ftp" "$standins/ftps"
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 2 \
  -keyout "$standins/ftps.key" -out "$standins/ftps.crt" 2>/dev/null
/usr/bin/python3 stubs/ftp_server.py "$standins/ftp" 2121 mirito-ftp >/dev/null 2>&1 &
pids+=($!)
/usr/bin/python3 stubs/ftp_server.py "$standins/ftps" 2990 mirito-ftp "$standins/ftps.crt" "$standins/ftps.key" >/dev/null 2>&1 &
pids+=($!)
id mirito-sftp >/dev/null 2>&1 || useradd -m mirito-sftp
echo "mirito-sftp:mirito-sftp" | chpasswd
ssh-keygen -q -t ed25519 -N '' -f "$standins/ssh_host_key"
mkdir -p /run/sshd
/usr/sbin/sshd -D -f /dev/null -o Port=2222 -o ListenAddress=127.0.0.1 -o HostKey="$standins/ssh_host_key" \
  -o PasswordAuthentication=yes -o UsePAM=no -o PidFile=none -o "Subsystem=sftp internal-sftp" &
pids+=($!)
wait_port 2121; wait_port 2990; wait_port 2222
export MIRITO_TEST_FTP=ftp://127.0.0.1:2121 MIRITO_TEST_FTPS=ftp://127.0.0.1:2990 MIRITO_TEST_SFTP=sftp://127.0.0.1:2222/home/mirito-sftp

# Database servers (Debian mariadb-server, postgresql, firebird3.0-server), each on loopback only (the
# packages' defaults: bind-address 127.0.0.1, listen_addresses localhost, RemoteBindAddress localhost),
# with a test login. Firebird's SYSDBA password is preseeded so the install asks nothing.
missing=()
for p in mariadb-server postgresql firebird3.0-server; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  echo "firebird3.0-server shared/firebird/sysdba_password/first_install password masterkey" | debconf-set-selections
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
# MariaDB keeps binary logs, which its log backups copy.
if [ ! -f /etc/mysql/mariadb.conf.d/60-mirito-tests.cnf ]; then
  printf '[mariadbd]\nlog_bin = mariadb-bin\nserver_id = 1\n' > /etc/mysql/mariadb.conf.d/60-mirito-tests.cnf
  service mariadb status >/dev/null 2>&1 && service mariadb restart >/dev/null
fi
service mariadb status >/dev/null 2>&1 || service mariadb start >/dev/null
service postgresql status >/dev/null 2>&1 || service postgresql start >/dev/null
pgrep -x firebird >/dev/null || service firebird3.0 start >/dev/null
wait_port 3306 && wait_port 5432 && wait_port 3050
mariadb -e "CREATE USER IF NOT EXISTS 'mirito'@'localhost' IDENTIFIED BY 'mirito-test';
  CREATE USER IF NOT EXISTS 'mirito'@'127.0.0.1' IDENTIFIED BY 'mirito-test';
  GRANT ALL PRIVILEGES ON *.* TO 'mirito'@'localhost'; GRANT ALL PRIVILEGES ON *.* TO 'mirito'@'127.0.0.1';"
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d postgres -c "DO \$\$BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'mirito') THEN CREATE ROLE mirito LOGIN SUPERUSER PASSWORD 'mirito-test'; END IF;
  END\$\$;"
fb_password="$(. /etc/firebird/3.0/SYSDBA.password && echo "$ISC_PASSWORD")"
export MIRITO_TEST_MARIADB=mysql://mirito:mirito-test@127.0.0.1:3306
export MIRITO_TEST_POSTGRES=postgres://mirito:mirito-test@127.0.0.1:5432
# Restored Firebird databases go where the server's own account may write.
export MIRITO_TEST_FIREBIRD="firebird://SYSDBA:${fb_password}@127.0.0.1:3050/var/lib/firebird/3.0/data"

dotnet build MiriTo.sln
dotnet test MiriTo.sln --no-build | tee "$standins/test.log"
# The closing line, in the plain form "N passed, N failed".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+),.*/tests: \2 passed, \1 failed/p' "$standins/test.log" | tail -1
