#!/usr/bin/env bash
# Installs and starts what the tests and the programs need on this machine (Debian, as root):
# MariaDB with the detector's database, an SFTP account with its games folder, and p7zip.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
if ! command -v mysqld >/dev/null || ! command -v sshd >/dev/null || ! command -v 7z >/dev/null; then
  apt-get update -qq
  apt-get install -y -qq mariadb-server openssh-server p7zip-full iproute2 >/dev/null
fi

# MariaDB: database and account of the detector's appsettings.json
service mariadb start >/dev/null || service mysql start >/dev/null
mariadb -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS meltavel;
CREATE USER IF NOT EXISTS 'meltavel'@'localhost' IDENTIFIED BY 'meltavel';
CREATE USER IF NOT EXISTS 'meltavel'@'127.0.0.1' IDENTIFIED BY 'meltavel';
GRANT ALL PRIVILEGES ON meltavel.* TO 'meltavel'@'localhost';
GRANT ALL PRIVILEGES ON meltavel.* TO 'meltavel'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
if [ -f src/MeltaVel.Server.Detector.Core/game_server.sql ]; then
  mariadb -u root meltavel < src/MeltaVel.Server.Detector.Core/game_server.sql
fi

# SFTP: account meltavel / meltavel, games in /srv/meltavel/games, archives in /srv/meltavel/compressed;
# the agent installs games into /var/lib/meltavel/games (its appsettings.json)
id meltavel >/dev/null 2>&1 || useradd -m -s /bin/bash meltavel
echo 'meltavel:meltavel' | chpasswd
mkdir -p /srv/meltavel/games /srv/meltavel/compressed /var/lib/meltavel/games /var/lib/meltavel/resources
chown -R meltavel:meltavel /srv/meltavel
mkdir -p /run/sshd
printf 'PasswordAuthentication yes\nMaxStartups 100:30:200\nMaxSessions 100\n' > /etc/ssh/sshd_config.d/meltavel.conf
service ssh restart >/dev/null || service ssh start >/dev/null
echo "services ready: MariaDB (meltavel/meltavel), SFTP on port 22 (meltavel/meltavel), 7z"
