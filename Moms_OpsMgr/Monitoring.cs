/*
 * Runs the service's polling loop. start reads the interval and language from settings.ini, looks
 * up the connector's ID by name, then repeatedly calls sendAlertInfo with that ID and sleeps. Two
 * flags are shared with the service thread. servSwitch, set by switchOn and cleared by switchOff,
 * lets the lookup and the loop run, and servEndFlag tells waiting callers that the loop has ended.
 * switchOn must come before start, or start only reads settings and writes log lines. stop writes
 * log lines, sets servEndFlag and passes the service name to Serv.stop.
 */
namespace Moms_OpsMgr
{
    using System;
    using System.Threading;
    using Microsoft.EnterpriseManagement.Common;
    using System.ServiceProcess;

    class Monitoring
    {
        private Log log;
        private Eventlog elog;
        private ServiceController sc;
        private bool servSwitch;
        /// <summary>
        /// This starts true so that a caller waiting on getServEndFlag before the loop has begun
        /// returns at once. start clears it before the loop.
        /// </summary>
        private bool servEndFlag = true;
        private Guid connectorId;
        private Serv scc;
        private int lang;
        private AlertSender alertSender;

        internal Monitoring()
        {
            this.log = new Log("Monitoring");
            this.elog = new Eventlog();
            this.servSwitch = false;
            this.servEndFlag = true;
            this.sc = new ServiceController("Systemwalker OpsMgr Connector");
            scc = new Serv();
            alertSender = new AlertSender();
        }

        internal void start()
        {
            log.write(System.DateTime.Now + " MonitoringAlert: ***** Monitoring start ***** \r\n");
            log.write(System.DateTime.Now + " MonitoringAlert: ***** Service config ***** \r\n");

            IniReader iniReader = new IniReader();

            int poolingInterval;
            try
            {
                poolingInterval = iniReader.readPoolingInterval();
            }
            catch (Exception e)
            {
                elog.info("\"settings.ini\"から設定値\"PooligInterval\"の取得中に予期しないエラーが発生しました。\r\nエラーの詳細は以下のとおりです。デフォルト値に設定します。\r\n\r\n" + e.Message, 14);                  

                // 5000 ms is used only when reading throws. readPoolingInterval itself returns a
                // value from 1001 to 29999, or 5000.
                poolingInterval = 5000;
            }

            try   
            {
                lang = iniReader.readLanguage();

            }
            catch (Exception e)
            {
                elog.info("\"settings.ini\"から設定値\"Lang\"の取得中に予期しないエラーが発生しました。\r\nエラーの詳細は以下のとおりです。デフォルト値に設定します。\r\n\r\n" + e.Message, 15);     
                lang = 2;  
            }finally {
                // The finally block hands the language to alertSender whether it came from the
                // file or is the default 2.
                alertSender.setLang(lang);   
            }

            log.write(System.DateTime.Now + " ReadSettings   : Pooling interval   : " + poolingInterval + "\r\n");
            log.write(System.DateTime.Now + " ReadSettings   : Language code      : " + alertSender.readLang() + "\r\n");

            string id;

            bool connectorFound = false;
            // The lookup runs at most 10 times with a 10-second sleep after each miss, so it gives
            // up after about 100 seconds plus the lookup time.
            int connectionCounter = 1;
            int maxConnectionCounter = 10;
            // A stop or pause during the lookup ends it, and the loop below is skipped.
            while (!connectorFound && connectionCounter <= maxConnectionCounter && this.servSwitch)
            {
                id = alertSender.searchConnectorIdByName("Systemwalker OpsMgr Connector");              //[メソッド]コネクタのIDを取得
                if (id != null)
                {
                    // new Guid throws FormatException for text not in a GUID format, and that
                    // exception leaves start.
                    connectorId = new Guid(id);
                    connectorFound = true;
                }
                else
                {
                    Thread.Sleep(10000);
                    log.write(System.DateTime.Now + " MonitoringAlert: !! ERROR !! Not found connector (" + connectionCounter + "/" + maxConnectionCounter + ") \r\n");
                    connectionCounter++;
                }
            }

            // The counter stays within the limit only when the connector was found or a stop came
            // first.
            if(connectionCounter <= maxConnectionCounter){
                // Clearing the flag makes OnStop, OnShutdown and OnPause wait until the code below
                // sets it back.
                servEndFlag = false;
            }else{
                log.write(System.DateTime.Now + " MonitoringAlert: !! ERROR !! Not found connector (timeout)  \r\n");
                elog.error("コネクタ\"Systemwalker OpsMgr Connector\"が見つかりませんでした。サービスを停止します。", 2);
                // servSwitch is cleared here, so the loop below is skipped and servEndFlag ends up
                // true.
                this.servSwitch = false;
                this.stop();
            }

            // Exceptions other than the two caught here leave start with servEndFlag still false,
            // and the handlers in servProc set it.
            try
            {
                // Each pass sends alerts and then sleeps poolingInterval ms, so a switchOff is
                // noticed within one interval plus the send time.
                while (this.servSwitch)
                {                 
                    alertSender.sendAlertInfo(connectorId);                                             //[メソッド]通知IDの管理XMLフォルダが有ったら通知IDがXML内に存在チェック
                    log.write(System.DateTime.Now + " MonitoringAlert: ******************************************************************** \r\n");

                    Thread.Sleep(poolingInterval);                                                                 //指定の秒数ループを遅延させる
                }
                log.write(System.DateTime.Now + " MonitoringAlert: ***** Monitoring stop ***** \r\n");   
                servEndFlag = true;
            }
            catch (ConnectorInvalidException)
            {
                log.write(System.DateTime.Now + " MonitoringAlert: !! ERROR !! Connector state is aberrant \r\n");
                elog.error("コネクタ\"Systemwalker OpsMgr Connector\"の状態が\"Initialized\"ではありません。サービスを停止します。", 8);
                // stop sets servEndFlag, which releases any caller waiting on it.
                this.stop();
            }
            catch (ObjectNotFoundException)
            {
                log.write(System.DateTime.Now + " MonitoringAlert: !! ERROR !! Connector is not found \r\n");
                elog.error("コネクタ\"Systemwalker OpsMgr Connector\"が見つかりませんでした。サービスを停止します。",9);
                this.stop();
            }        
        }

        internal void stop()
        {  
            log.write(System.DateTime.Now + " MonitoringAlert: ***** Monitoring stop ***** \r\n"); 
            log.write(System.DateTime.Now + " MonitoringAlert: Stop service ... \r\n");    
            // The flag is set before the Serv call, so a handler waiting on getServEndFlag can
            // return.
            servEndFlag = true;
            scc.stop("Systemwalker OpsMgr Adapter");
            log.write(System.DateTime.Now + " MonitoringAlert: Stop service ... OK\r\n");
        }

        internal void switchOn()
        {
            servSwitch = true;
        }

        internal void switchOff()
        {
            servSwitch = false;
        }

        internal bool getSwitch()
        {
            return servSwitch;
        }
    
        internal bool getServEndFlag()
        {
            return servEndFlag;
        }

        /// <summary>
        /// This only sets the flag to true. Within this class, only start clears it.
        /// </summary>
        internal void setServEndFlag(){
            servEndFlag = true;
        }
    }
}
