/*
 * Hosts the Windows service that runs the monitoring loop on a worker thread and coordinates it
 * with service control requests. OnStart and OnContinue turn the Monitoring switch on and start a
 * thread running servProc. servProc calls Monitoring.start and retries while the SDK service is
 * not yet initialized. OnStop, OnShutdown and OnPause turn the switch off and poll every 5 seconds
 * until Monitoring reports that its loop has ended. When servProc gives up or meets an unexpected
 * error, it sets exceptionFlag and passes the service name to scc.stop.
 */
namespace Moms_OpsMgr
{
    using System;
    using System.ServiceProcess;
    using System.Xml.XPath;
    using System.Threading;
    using System.Diagnostics;
    using Microsoft.EnterpriseManagement.Common;

    /// <summary> 
    /// Windows サービスをカプセル化します。
    /// </summary>
    public class moms_adapter : System.ServiceProcess.ServiceBase
    {
        private Log log;
        private Eventlog elog;
        /// <summary>
        /// There is one Monitoring instance for the life of the service, and every start, pause and
        /// continue goes through it, so its flags carry over between them.
        /// </summary>
        private Monitoring monitoring;
        private Serv scc;
        /// <summary>
        /// This is set only by servProc on its failure paths and is never cleared.
        /// </summary>
        private bool exceptionFlag;

        /// <summary> 
        /// デザイナ サポートに必要な変数です。
        /// </summary>
        private System.ComponentModel.Container components = null;

        //Constructor
        public moms_adapter()
        {
           
            // この呼び出しは、Windows.Forms フォーム デザイナで必要です。
            InitializeComponent();

            this.log = new Log("Service");
            this.elog = new Eventlog();
            this.monitoring = new Monitoring();
            this.scc = new Serv();
            this.exceptionFlag = false;

        }

        // Process
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new moms_adapter() };
            // Run blocks and dispatches control requests to the overrides below until the service
            // stops.
            moms_adapter.Run(ServicesToRun);
        }

        /// <summary> 
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Systemwalker OpsMgr Adapter";
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
        }

        /// <summary> 
        /// 使用されているリソースに後処理を実行します。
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

        /// <summary>
        /// サービスの開始時に実行されるスレッド
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The switch is set before the thread starts so that start finds it on. Otherwise
            // start would skip the connector lookup and the loop.
            this.monitoring.switchOn();
            Thread thread = new Thread(new ThreadStart(this.servProc));
            // OnStart returns at once. All monitoring runs on this thread, which is not a
            // background thread.
            thread.Start();
        }

        protected override void OnStop()
        {
            // When servProc has already failed, no loop is running, so the wait is skipped.
            if (!(this.exceptionFlag))
            {
                this.monitoring.switchOff();      //監視メソッドのswitchOff関数でwhileループを止める。

                // The flag is polled every 5 seconds, and this wait has no time limit.
                while (!(this.monitoring.getServEndFlag()))
                {
                    System.Threading.Thread.Sleep(5000);
                }
            }

            log.write(System.DateTime.Now + " OnStop         : ***** Serivce stop ***** \r\n");
        }

        protected override void OnShutdown()
        {
            // Unlike OnStop, this waits regardless of exceptionFlag. Each failure path in servProc
            // sets servEndFlag, so the wait still ends.
            this.monitoring.switchOff();      //監視メソッドのswitchOff関数でwhileループを止める。

            while (!(this.monitoring.getServEndFlag()))
            {
                System.Threading.Thread.Sleep(5000);
            }

            log.write(System.DateTime.Now + " OnShutdown     : ***** Serivce stop ***** \r\n");
        }

        protected override void OnPause()
        {

            // Pausing ends the loop in the same way as a stop. The worker thread then finishes,
            // and OnContinue starts a new one.
            this.monitoring.switchOff();      //監視メソッドのswitchOff関数でwhileループを止める。

            while (!(this.monitoring.getServEndFlag()))
            {
                System.Threading.Thread.Sleep(5000);
            }

            log.write(System.DateTime.Now + " OnPause        : ***** Serivce stop ***** \r\n");
        }

        protected override void OnContinue()
        {
            // This starts the same Monitoring again with servSwitch back to true. It re-reads
            // settings and looks up the connector anew.
            this.monitoring.switchOn();
            Thread thread = new Thread(new ThreadStart(this.servProc));
            thread.Start();
        }


        /// <summary>
        /// サービスからの処理
        /// </summary>
        private void servProc()
        {
            bool finished = false;
            int errCount = 0;
            // With the test written as <=, start runs up to 31 times: the first try plus 30
            // retries, each 10 seconds apart.
            int maxErrCount = 30;  //30回トライ(30回目にエラーが発生しないかチェック。)

            while (!finished && errCount <= maxErrCount)
            {
                try
                {
                    monitoring.start();
                    // A normal return from start ends the retries, including a return after a
                    // stop, a pause or a connector error that start handled itself.
                    finished = true;
                }
                catch (SdkServiceNotInitializedException)               //OpsMgrのSDKサーバが開始されていない場合のエラー対応
                {
                    errCount++;
                    // The loop is not running while this waits, so a stop or pause need not wait.
                    monitoring.setServEndFlag();
                    // A stop during this wait leaves servSwitch off, so the next start returns
                    // almost at once and the loop ends.
                    Thread.Sleep(10000);
                }
                catch (Exception e)                                    //予期しないエラーが出た場合はとりあえずサービスを止める
                {
                    log.write(System.DateTime.Now + " ServiceProcess : ******************************************************************** \r\n");
                    log.write(System.DateTime.Now + " ServiceProcess : ******************************************************************** \r\n");
                    log.write(System.DateTime.Now + " ServiceProcess : !! ERROR !! Unknown Error\r\n");
                    log.write(System.DateTime.Now + " ServiceProcess : Exception detail : " + e.ToString() + "\r\n");
                    log.write(System.DateTime.Now + " ServiceProcess : Message          : " + e.Message + "\r\n");
                    log.write(System.DateTime.Now + " ServiceProcess : ******************************************************************** \r\n");

                    elog.error("予期しないエラーが発生しました。サービスを停止します。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 99);
                    monitoring.setServEndFlag();
                    finished = true;
                    exceptionFlag = true;
                    // The service is stopped by name. With exceptionFlag set, its OnStop skips waiting
                    // and only writes its stop line.
                    scc.stop(this.ServiceName);
                }
            }

            if (errCount > maxErrCount)
            {
                    // This is reached only after 31 failed tries, and it logs event ID 6.
                    elog.error("\"OpsMgr SDK Server\"が初期化されていません。サービスを停止します。",6);
                    monitoring.setServEndFlag();
                    exceptionFlag = true;
                    scc.stop(this.ServiceName);
            }
        }
    }
}
