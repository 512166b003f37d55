#!/usr/bin/env bash
# Starts the INET web site on 127.0.0.1 (nginx + fastcgi-mono-server4) with the stand-ins it talks to.
# Settings (environment): INET_PORT (8080), INET_FCGI_PORT (INET_PORT + 1000), INET_SQL_PORT (1433),
# INET_DRIVER_PORT (DriverPort of site/Web.config), INET_LNS_PORT (the port of its LnsDriver endpoint), INET_DATA (the SQL Server stand-in's data folder, .run/<port>/data);
# the runtime folder is .run/<port> in the project root.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${INET_PORT:-8080}
fport=${INET_FCGI_PORT:-$((port + 1000))}
run=$root/.run/$port
mkdir -p "$run"
site=$root/site
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$site/Web.config"; }
sqlport=${INET_SQL_PORT:-1433}
driverport=${INET_DRIVER_PORT:-$(setting DriverPort)}
lnsurl=$(sed -n 's/.*endpoint address="\([^"]*\)".*/\1/p' "$site/Web.config")
lnsdefault=$(echo "$lnsurl" | sed 's/.*:\([0-9]*\)\/.*/\1/')
lnsport=${INET_LNS_PORT:-$lnsdefault}
lnsurl=${lnsurl/:$lnsdefault\//:$lnsport/}
data=${INET_DATA:-$run/data}
export LANG=en_US.UTF-8 MONO_IOMAP=all

# the stand-ins: SQL Server (stubs/SqlServer, schema in db/), the field-bus driver (stubs/Driver), the LNS driver (stubs/LnsDriver)
nohup dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" --port "$sqlport" --data "$data" --schema "$root/db" > "$run/sqlserver.log" 2>&1 &
echo $! > "$run/sqlserver.pid"
nohup mono "$root/stubs/Driver/bin/Debug/net48/Driver.exe" --port "$driverport" --key "$(setting DriverKey)" > "$run/driver.log" 2>&1 &
echo $! > "$run/driver.pid"
nohup dotnet "$root/stubs/LnsDriver/bin/Debug/net10.0/LnsDriver.dll" --url "$lnsurl" > "$run/lnsdriver.log" 2>&1 &
echo $! > "$run/lnsdriver.pid"

# other ports: the site is served from a copy whose Web.config points there
if [ "$sqlport" != 1433 ] || [ "$driverport" != "$(setting DriverPort)" ] || [ "$lnsport" != "$lnsdefault" ]; then
  rm -rf "$run/site"; mkdir -p "$run/site"
  for f in "$site"/*; do ln -s "$f" "$run/site/"; done
  rm "$run/site/Web.config"
  sed "s/127.0.0.1,1433/127.0.0.1,$sqlport/g; s/key=\"DriverPort\" value=\"[0-9]*\"/key=\"DriverPort\" value=\"$driverport\"/; s#endpoint address=\"[^\"]*\"#endpoint address=\"$lnsurl\"#" "$site/Web.config" > "$run/site/Web.config"
  site=$run/site
fi

nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fport /printlog=false > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx.conf" <<NGINX
daemon off;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/tmp;
  fastcgi_temp_path $run/tmp;
  proxy_temp_path $run/tmp;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:$fport;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
NGINX
mkdir -p "$run/tmp"
nohup nginx -c "$run/nginx.conf" > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.run.pid"

for i in $(seq 1 120); do
  if curl -sf -o /dev/null -m 30 "http://127.0.0.1:$port/sysapp/QLogin.aspx"; then echo "INET web site: http://127.0.0.1:$port/"; exit 0; fi
  sleep 1
done
echo "the site did not answer; see $run" >&2
exit 1
