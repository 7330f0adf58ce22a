/*
 * Starts or stops a Windows service by running NET START or NET STOP with the service name, and
 * waits for the command to finish. A nonzero exit code shows a message box. An exception shows a
 * different box and also writes event 4 for start or event 5 for stop.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using System.ServiceProcess;

namespace Moms_OpsMgr
{
    class Serv
    {
        Eventlog elog;

        internal Serv()
        {
            elog = new Eventlog();
        }

        #region サービスの開始
        internal void start(string serviceName)
        {
            try
            {
                // The quotes keep a name with spaces as one argument to NET.
                string args = "START \"" + serviceName + "\"";

                ProcessStartInfo netProcessInfo = new ProcessStartInfo("NET", args);
                netProcessInfo.CreateNoWindow = true;
                netProcessInfo.UseShellExecute = false;
                netProcessInfo.RedirectStandardInput = false;
                netProcessInfo.RedirectStandardOutput = true;

                Process p = Process.Start(netProcessInfo);
                // Blocks until NET exits, so ExitCode is set when it is read on the next line.
                p.WaitForExit();

                if (p.ExitCode != 0)
                {
                    MessageBox.Show("サービスの開始に失敗しました。");
                }
                p.Refresh();
                p.Close();
                p.Dispose();
            }
            catch (Exception e)
            {
                MessageBox.Show("サービスの開始中にエラーが発生しました。");
                elog.error("サービス\"Systemwalker OpsMgr Connector\"の開始コマンド実行中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 4);
            }
        }
        #endregion

        #region サービスの停止
        internal void stop(string serviceName)
        {
            try
            {
                string args = "STOP \"" + serviceName + "\"";

                // Same settings as start, only the verb differs.
                ProcessStartInfo netProcessInfo = new ProcessStartInfo("NET", args);
                netProcessInfo.CreateNoWindow = true;
                netProcessInfo.UseShellExecute = false;
                netProcessInfo.RedirectStandardInput = false;
                netProcessInfo.RedirectStandardOutput = true;

                Process p = Process.Start(netProcessInfo);
                p.WaitForExit();

                if (p.ExitCode != 0)
                {
                    MessageBox.Show("サービスの停止に失敗しました。");
                }
                p.Refresh();
                p.Close();
                p.Dispose();
            }
            catch (Exception e)
            {
                MessageBox.Show("サービスの停止中にエラーが発生しました。");
                elog.error("サービス\"Systemwalker OpsMgr Connector\"の停止コマンド実行中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 5);
            }
        }
        #endregion
    }
}
