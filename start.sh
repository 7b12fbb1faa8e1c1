#!/usr/bin/env bash
# 启动 Web.Dicom.Server（在 Windows 上由 IIS 承载）：此处生成后启动日志/数据库服务替代程序 (stubs/Services, 127.0.0.1:9100)，
# 以 fastcgi-mono-server4 承载网站根目录，nginx 在 127.0.0.1:8080 转发。Ctrl+C 全部停止。
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
web="$top/src/Application/Web/Web.Dicom.Server"
run="$top/.run"
mkdir -p "$run/logs" "$run/services" "$web/App_Data/Dicom" "$web/App_Data/Viewer" "$web/App_Data/Uncompress" "$web/Download"

dotnet build "$web/Web.Dicom.Server.csproj" -nologo -v q
dotnet build "$top/stubs/Services/Services.csproj" -nologo -v q

trap 'kill $(jobs -p) 2>/dev/null; nginx -p "$run" -c "$run/nginx.conf" -s stop 2>/dev/null; wait' EXIT
dotnet "$top/stubs/Services/bin/Debug/net10.0/Services.dll" 9100 "$run/services" &
(cd "$web" && exec fastcgi-mono-server4 /applications=/:"$web"/ /socket=tcp:127.0.0.1:9001 /logfile="$run/logs/fastcgi.log") &

cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/logs/error.log;
events {}
http {
  access_log $run/logs/access.log;
  client_body_temp_path $run/body; fastcgi_temp_path $run/fastcgi; proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi; scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:8080;
    root $web;
    # 压缩包下载（Config_Path_Compress = Download）
    location /Download/ { default_type application/zip; }
    location / {
      fastcgi_pass 127.0.0.1:9001;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
nginx -p "$run" -c "$run/nginx.conf"

# 首个请求触发 Application_Start（写 App_Data/LOG.txt）
for i in $(seq 60); do
  case $(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:8080/") in 000|502) sleep 1 ;; *) break ;; esac
done
echo "Web.Dicom.Server: http://127.0.0.1:8080/ (App_Data/LOG.txt)"
wait
