#!/usr/bin/env bash
# 更新器的测试：每个用例在新文件夹里用 mono 运行 Updater.exe，TMPDIR 指向新的临时文件夹，
# 安装包和主程序用 stubs/ 里的替身。要有显示器：xvfb-run -a bash tests/run.sh
cd "$(dirname "$0")/.."
UPDATER=$PWD/src/bin/Debug/net48/Updater.exe
STANDIN=$PWD/stubs/bin/Debug/net48/StandIn.exe
PORT=8765
WORK=$(mktemp -d)
mkdir "$WORK/www" && cp "$STANDIN" "$WORK/www/setup.exe" && echo '不是程序' > "$WORK/www/text.exe"
python3 -m http.server $PORT --bind 127.0.0.1 --directory "$WORK/www" >/dev/null 2>&1 &
trap 'kill $(jobs -p) $MAINS 2>/dev/null; rm -rf "$WORK"' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
passed=0 failed=0

# 在新文件夹里启动更新器：$1 为 yes 时旁边放替身 千牛连接器.exe；$2 为服务器上的文件名，不给时只传 pid
start() {
  D=$(mktemp -d -p "$WORK") && mkdir "$D/tmp" && cp "$UPDATER" "$D/"
  [ "$1" = yes ] && cp "$STANDIN" "$D/千牛连接器.exe"
  sleep 60 & MAIN=$! MAINS="$MAINS $!"; disown
  TMPDIR=$D/tmp timeout 60 mono "$D/Updater.exe" $MAIN ${2:+$(printf "http://127.0.0.1:$PORT/$2" | base64 -w0)} &
  RUN=$!
}
# 给更新器启动的替身留出写 standin.log 的时间
settle() { for i in $(seq 25); do [ -e "$D/standin.log" ] && break; sleep 0.2; done; }
# 等标题为 $1 的消息框出现，按回车关掉（框刚出现时可能还没接键盘，就多按几次），再等更新器退出
close_box() {
  for i in $(seq 100); do xwininfo -root -tree | grep -q "\"$1\"" && break; sleep 0.2; done
  for j in $(seq 20); do kill -0 $RUN 2>/dev/null && xdotool key Return && sleep 0.5; done
  wait $RUN && [ $i -lt 100 ] && settle
}
result() { if [ $? = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }

start yes setup.exe; wait $RUN && settle && ! kill -0 $MAIN 2>/dev/null && [ -z "$(ls "$D"/tmp/qn_setup_*.exe 2>/dev/null)" ] &&
  grep -qx 'qn_setup_[0-9]*\.exe /VERYSILENT /NORESTART /SUPPRESSMSGBOXES' "$D/tmp/standin.log" &&
  grep -q '^千牛连接器\.exe' "$D/standin.log"
result '更新：安装包静默运行后删除，主程序重新启动'

start yes; close_box 更新失败 && [ -z "$(ls "$D/tmp")" ] && [ ! -e "$D/standin.log" ]
result '只有一个参数：报错，不下载也不启动'

start yes missing.exe; close_box 更新失败 && [ ! -e "$D/tmp/standin.log" ] && [ ! -e "$D/standin.log" ]
result '下载 404：报错，不安装也不启动主程序'

start yes text.exe; close_box 更新失败 && [ -z "$(ls "$D/tmp")" ] && [ ! -e "$D/standin.log" ]
result '安装包不是程序：报错，删除临时文件，不启动主程序'

start no setup.exe; close_box 更新完成 && grep -q '/VERYSILENT' "$D/tmp/standin.log"
result '没有主程序：安装后提示手动启动'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
