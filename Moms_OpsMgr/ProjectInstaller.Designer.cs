namespace Moms_OpsMgr
{
    using System;
    using System.Collections;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.Diagnostics;

    /// <summary>
    /// サービスをインストールするクラス
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        Eventlog elog;
        string path;
        ServiceController sc;
        Serv scc;
        string connector_path;

        private System.ComponentModel.Container components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
            this.elog = new Eventlog();
            this.sc = new ServiceController(serviceInstaller1.ServiceName);
            this.scc = new Serv();
        }

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード
        /// <summary>
        /// デザイナ サポートに必要なメソッドです。
        /// このメソッドの内容をコード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            this.serviceInstaller1.ServiceName = "Systemwalker OpsMgr Adapter";
            this.serviceInstaller1.ServicesDependedOn = new string[] { "System Center Data Access" };
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeUninstall);
            this.serviceInstaller1.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeInstall);
            this.serviceInstaller1.AfterUninstall += new InstallEventHandler(serviceInstaller1_AfterUninstall);
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
        #endregion

        private void serviceInstaller1_BeforeInstall(object sender, InstallEventArgs e)
        {

        }

        /// <summary>
        /// 実行ファイルを元にサービスをインストール
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            path = Context.Parameters["dir"];
            Wow64 wow = new Wow64();
            wow.setRegOperations("OpsMgr_Path", path);       //プラットフォームが32bitか64bitか関係なく指定したキーにパス"\"付きを格納する

            connector_path = path + "moms_connectorCreater.exe";     //コネクタ作成用のexeファイルのパスを生成する

            setupConnector();

            if (this.sc.Status != ServiceControllerStatus.Running)  //コネクタの作成が失敗しても、サービスは起動する
            {
                this.scc.start(serviceInstaller1.ServiceName);
            }
        }

        private void serviceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            if (this.sc.Status != ServiceControllerStatus.Stopped)
            {
                this.scc.stop(serviceInstaller1.ServiceName);
            }
        }

        private void serviceInstaller1_AfterUninstall(object sender, InstallEventArgs e)
        {
            Wow64 wow = new Wow64();
            path = wow.readRegOperations("OpsMgr_Path");         //32/64bit関係なく、指定したキーからパス"\"付きを読み出す

            connector_path = path + "moms_connectorCreater.exe";

            cleanupConnector();

            wow.delRegOperations("OpsMgr_Path");
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        /// <summary>
        /// OMAdapter用のコネクタを作成するメソッド
        /// </summary>
        public void setupConnector()
        {
            try     //コネクタの作成に失敗したとき、サービスはインストールさせたい
            {
                ProcessStartInfo psInfo;
                string args = "-s \"Systemwalker OpsMgr Connector\"";
                psInfo = new ProcessStartInfo(connector_path, args);
                psInfo.CreateNoWindow = true;
                psInfo.UseShellExecute = false;
                psInfo.RedirectStandardInput = false;
                psInfo.RedirectStandardOutput = true;
                System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psInfo);
                proc.StandardOutput.ReadToEnd();     // The output is drained so that the tool never waits on a full pipe.
                proc.WaitForExit();     //実行完了を待つ
                proc.Refresh();         //プロセスのリソースを再取得する
                proc.Close();
                proc.Dispose();
            }
            catch (Exception e)
            {
                elog.error("コネクタ\"Systemwalker OpsMgr Connector\"のセットアッププロセス開始中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message,2);
            }
        }

        /// <summary>
        /// OMAdapter用のコネクタを削除するメソッド
        /// </summary>
        public void cleanupConnector()
        {
            try     
            {
                ProcessStartInfo psInfo;
                string args = "-c \"Systemwalker OpsMgr Connector\"";
                psInfo = new ProcessStartInfo(connector_path, args);
                psInfo.CreateNoWindow = true;
                psInfo.UseShellExecute = false;
                psInfo.RedirectStandardInput = false;
                psInfo.RedirectStandardOutput = true;
                System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psInfo);
                proc.StandardOutput.ReadToEnd();     // The output is drained so that the tool never waits on a full pipe.
                proc.WaitForExit();     //実行完了を待つ
                proc.Refresh();         //プロセスのリソースを再取得する
                proc.Close();
                proc.Dispose();   
            }
            catch (Exception e)
            {
                elog.error("コネクタ\"Systemwalker OpsMgr Connector\"のクリーンアッププロセス開始中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message,3);          
            }
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
