# Sourced by test.sh and example.sh: starts the servers on 127.0.0.1 that the libraries talk to, and stops them.
# Everything they keep lies under $ZR_RUN, the folder that the App.config files name.
ZR_RUN=/tmp/zentaria
ZR_HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
ZR_PIDS=()

install_packages() { # installs the Debian packages that are missing
  local need="" pkg
  for pkg in "$@"; do dpkg -s "$pkg" >/dev/null 2>&1 || need="$need $pkg"; done
  [ -z "$need" ] && return 0
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
}

wait_port() { # port: waits up to 30 s for a listener
  local i
  for i in $(seq 1 300); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "nothing listens on 127.0.0.1:$1" >&2
  return 1
}

start_ftp() { # vsftpd on 2121: the anonymous root is read-only, its folder "files" writable
  rm -rf "$ZR_RUN/ftp" && mkdir -p "$ZR_RUN/ftp/files" /var/run/vsftpd/empty "$ZR_RUN/tmp" "$ZR_RUN/uploads"
  chmod 755 "$ZR_RUN" "$ZR_RUN/ftp" && chown ftp:ftp "$ZR_RUN/ftp/files"
  /usr/sbin/vsftpd -oanon_root="$ZR_RUN/ftp" "$ZR_HERE/servers/vsftpd.conf" &
  ZR_PIDS+=($!)
  wait_port 2121
}

start_smtp() { # aiosmtpd on 2525, each message a file in the Maildir $ZR_RUN/mail
  rm -rf "$ZR_RUN/mail" && mkdir -p "$ZR_RUN"
  /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$ZR_RUN/mail" &
  ZR_PIDS+=($!)
  wait_port 2525
}

start_whois() { # the whois stand-in on 43; the names DomainUtility asks resolve to this machine
  local name
  for name in whois.networksolutions.com whois.internic.com whois.godaddy.com; do
    grep -q "[[:space:]]$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
  done
  /usr/bin/python3 "$ZR_HERE/stubs/whois/whois_server.py" 43 "$@" &
  ZR_PIDS+=($!)
  wait_port 43
}

start_sql() { # the SQL Server stand-in (stubs/SqlServer) on 14330, a SQLite file per database in $ZR_RUN/sql
  rm -rf "$ZR_RUN/sql"
  dotnet build "$ZR_HERE/stubs/SqlServer" -c Release -v q -nologo >/dev/null || return 1
  dotnet "$ZR_HERE/stubs/SqlServer/bin/Release/net10.0/SqlServerStandIn.dll" 14330 "$ZR_RUN/sql" &
  ZR_PIDS+=($!)
  wait_port 14330
}

stop_servers() {
  local pid
  for pid in "${ZR_PIDS[@]}"; do kill "$pid" 2>/dev/null; done
  for pid in "${ZR_PIDS[@]}"; do wait "$pid" 2>/dev/null; done
  ZR_PIDS=()
}
