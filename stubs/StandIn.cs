// 替身程序（stand-in）：代替更新器启动的两个外部程序，
// 即下载后静默运行的 Inno Setup 安装包和更新后重新启动的主程序 千牛连接器.exe。
// 只在工作目录的 standin.log 里追加一行：自己的文件名和收到的参数。
using System;
using System.IO;

namespace StandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText("standin.log",
                AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
