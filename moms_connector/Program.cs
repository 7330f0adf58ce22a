/*
 * Command-line tool that manages monitoring connectors on the management group at localhost. The
 * first argument picks the action (-s setup, -c cleanup, -i initialize, -u uninitialize, -n show
 * info) and the second names the connector. Main checks both arguments, builds one Program, which
 * opens the connection and the connector administration interface, and calls at most one action
 * method. Every action except setup resolves the name to an ID through searchConnectorIdByName and
 * then fetches the connector by that ID. Failures go to the console and to an Eventlog error entry
 * with a numeric event ID, and most also show a message box.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;

using System;
using System.Collections.ObjectModel;

namespace moms_connector
{
    class Program
    {
        /*フィールドの引き上げ*/
        ManagementGroup mg;                       /*接続するMOMサーバの取得*/
        /// <summary>
        /// Obtained once in the constructor from mg; every action uses it to query, create, change
        /// and delete connectors and subscriptions.
        /// </summary>
        ConnectorFrameworkAdministration omcf;    /*コネクタ管理用の機能インターフェイスの取得*/
        /// <summary>
        /// Set only by setupConnector; the other actions use local variables of the same name.
        /// </summary>
        MonitoringConnector connector;            /*コネクタ*/
        /// <summary>
        /// A fresh random GUID on every run; only setupConnector uses it, as the ID of the
        /// connector it creates.
        /// </summary>
        Guid connectorId;                         /*コネクタID*/ 
        Eventlog elog;                            /*イベントログ出力用モジュール*/ 
 
        /*コンストラクタ*/
        private Program() {
            mg = new ManagementGroup("localhost"); 
            omcf = mg.GetConnectorFrameworkAdministration();
            connectorId = Guid.NewGuid();
            elog = new Eventlog();  
        }

        /*メイン  処理振り分け*/
        public static void Main(string[] args)
        {
            // With no arguments at all command is null, and the missing 2nd argument is reported.
            string command = args.Length > 0 ? args[0] : null;      /*第一引数　実行する処理を指定*/
            string param;                  /*第二引数　要求パラメータ格納*/
            Eventlog elog = new Eventlog();/*イベントログ出力用モジュール*/ 

            try{
                // With fewer than two arguments this indexing throws, and the handler sets param
                // to null. Every command branch below then skips, so only the argument error is
                // reported.
                param = args[1];
            }catch(Exception){   /*第二引数が存在しない場合の処理*/
                param = null;
                System.Console.WriteLine("  The specification of 2nd argument is not correct");
                elog.error("引数(2)の指定が正しくありません。", 101);
                System.Windows.Forms.MessageBox.Show("引数の指定が正しくありません。");
            }
            
            try{ 
                // Built inside the try even when param is null, so a failed connection to the
                // management group is caught by the general handler below as event 199.
                Program program = new Program();
                if (command == "-s" && param != null){
                    program.setupConnector(param); 
                }else if (command == "-c" && param != null){
                    program.cleanupConnector(param);
                }else if (command == "-i" && param != null){
                    program.connectorInitialized(param);
                }else if (command == "-u" && param != null){
                    program.connectorUninitialized(param);
                }else if (command == "-n" && param != null){
                    program.getConnectorInfo(param);
                }else {
                    // An unknown command is only flagged when the second argument exists, because
                    // a missing one was already reported above. For example, {"-x", "name"} gives
                    // event 100, while {"-s"} gives only event 101.
                    if (param != null){
                        System.Console.WriteLine("  The specification of 1st argument is not correct");
                        elog.error("引数(1)の指定が正しくありません。", 100);
                    }
                }
            }
            catch (ArgumentNullException){
                // Reached mainly when searchConnectorIdByName finds no match and returns null,
                // because new Guid(null) throws ArgumentNullException. The action methods do that
                // lookup outside their own try blocks.
                System.Console.WriteLine("  Connector \"" + param + "\" is not found");
                elog.error("コネクタ\"" + param + "\"が見つかりません。\r\n\r\n", 102);
                System.Windows.Forms.MessageBox.Show("コマンド実行中にエラーが発生しました。");                
            }
            catch (System.Exception e){
                // Any other exception escaping an action, including one from fetching the
                // connector by ID, ends here as event 199.
                System.Console.WriteLine("  ********** ERROR **********");
                System.Console.WriteLine("  Message :" + e.ToString());
                System.Console.WriteLine("  Message :" + e.Message);
                elog.error("予期しないエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 199);              
                System.Windows.Forms.MessageBox.Show("コマンド実行中にエラーが発生しました。");
            }
        }

        /*コネクタの作成*/
        private void setupConnector(String connectorName)
        {
            System.Console.WriteLine("Setup connector \"" + connectorName + "\" ...");

            String displayName;
            String description;

            // Only this one name gets a real display name and description; any other name is
            // created with a single space in both fields.
            if (connectorName == "Systemwalker OpsMgr Connector"){
                displayName = "Systemwalker OpsMgr Connector";
                description = "The alerts detected by \"OpsMgr\" notifies to \"Systemwalker Centric Manager\"";
            }
            else{
                displayName = " ";
                description = " ";
            }
            try
            {
                /*コネクタ情報のセット*/
                ConnectorInfo info = new ConnectorInfo();      /*コネクタ情報クラスのインスタンス化*/
                info.Name = connectorName;                     /*コネクタに付加する名前をプロパティにセット*/
                info.DisplayName = displayName;                /*コネクタの表示名をプロパティにセット*/
                info.Description = description;                /*コネクタの詳細情報をプロパティにセット*/

                /*コネクタの作成*/
                connector = omcf.Setup(info, connectorId);     /*コネクタの作成とIDの取得*/
                // Initialized right after creation, so a newly set-up connector starts in the
                // initialized state. If Setup throws, this line is never reached.
                connector.Initialize();                        /*コネクタの状態変更*/
                
                System.Console.WriteLine("  Setup connector \"" + connectorName + "\" ... OK");
            }
            catch (ConnectorAlreadyExistsException){/*コネクタ作成時に数が上限に達しているか、既に同じ名前のコネクタが存在しているときの処理*/
                System.Console.WriteLine("  Connector\"" + connectorName + "\" is already exist");
                elog.error("コネクタ\"" + connectorName + "\"の作成に失敗しました。指定されたコネクタは既に存在します。", 103);
                System.Windows.Forms.MessageBox.Show("コネクタの作成に失敗しました。コネクタ\"Systemwalker OpsMgr Connector\"は既に存在します。");            
            }
            catch(System.Exception e){ 
                System.Console.WriteLine("  Error (Connector setup)\r\n"); /*コネクタの作成失敗時、エラーを表示しアプリケーション終了*/
                System.Console.WriteLine("  ********** ERROR **********");
                System.Console.WriteLine("  Message :" + e.Message);
                elog.error("コネクタ\"" + connectorName + "\"の作成中に予期しないエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 104);                
                System.Windows.Forms.MessageBox.Show("コネクタの作成に失敗しました。");
            }
        }
        
        /*コネクタの削除*/
        private void cleanupConnector(String connectorName)
        {    
            // The ID string comes from connector.Id.ToString() and is parsed back here. A name
            // with no match yields null, so this constructor throws before anything is changed.
            Guid id = new Guid(searchConnectorIdByName(connectorName));/*コネクタIDの取得*/
            MonitoringConnector connector = omcf.GetMonitoringConnector(id);
            System.Console.WriteLine("Cleanup connector \"" + connector.Name + "\" ...");
            // Checked before the protected-name test, so the subscription query runs even for
            // connectors that will not be deleted.
            bool hasSubscription = checkSubscription(id); /*サブスクリプション見られた場合hasSubscription = true*/

            // The built-in connector is refused under both of its display names, which share event
            // ID 105; no message box is shown.
            if (connector.Name == "MOM Internal Connector"){
                System.Console.WriteLine("　\"MOM Internal Connector\" cannot cleanup");
                elog.error("コネクタ\"MOM Internal Connector\"は削除できません。", 105);
            }
            else if (connector.Name == "MOM 内部コネクタ"){
                System.Console.WriteLine("　\"MOM Internal Connector\" cannot cleanup");
                elog.error("コネクタ\"MOM 内部コネクタ\"は削除できません。", 105);
            }
            else {
                
                try{
                /*サブスクリプションとコネクタの状態判定*/
                if (hasSubscription){
                    // Subscriptions are removed first, then the connector is uninitialized if
                    // needed, and only then deleted. A subscription that fails to delete is only
                    // logged inside deleteSubscription, so the cleanup still goes on.
                    deleteSubscription(id); /*サブスクリプションに関連づけられている場合は、コネクタ関連の設定を先に削除する*/
                   }
                if (connector.Initialized == true){
                    connector.Uninitialize();/*コネクタの状態を判定、状態によって処理を分ける*/
                   }
                omcf.Cleanup(connector);/*コネクタの削除*/

                System.Console.WriteLine("  Cleanup connector \"" + connector.Name + "\" ...OK"); 
                }catch(System.Exception e){
                    System.Console.WriteLine("  Error (Connector cleanup)\r\n");/*コネクタの削除失敗時、エラーを表示しアプリケーション終了*/
                    System.Console.WriteLine("  ********** ERROR **********");
                    System.Console.WriteLine("  Message :" + e.Message);
                    elog.error("コネクタ\"" + connector.Name + "\"の削除中に予期しないエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 106);                    
                    System.Windows.Forms.MessageBox.Show("コネクタの削除に失敗しました。");
                }
            }
        }
        
        /*コネクタを動作中の状態へ変更*/
        private void connectorInitialized(String connectorName)
        {
            Guid id = new Guid(searchConnectorIdByName(connectorName));/*コネクタIDの取得*/
            MonitoringConnector connector = omcf.GetMonitoringConnector(id);
            // An already initialized connector is only reported on the console with no event log
            // entry, so repeating -i changes nothing.
            if (connector.Initialized == true){
                System.Console.WriteLine("  The state of connector is alerady \"Initialized\"");
            }
            else{
                try{
                    connector.Initialize();
                    System.Console.WriteLine("  The state of connector is changed to \"Initialized\"");
                }catch(System.Exception e){
                    System.Console.WriteLine("  Error (Initialize)\r\n");/*コネクタ状態変更失敗時、エラーを表示しアプリケーション終了*/
                    System.Console.WriteLine("  ********** ERROR **********");
                    System.Console.WriteLine("  Message :" + e.Message);
                    elog.error("コネクタ\"" + connector.Name + "\"の状態変更中にエラーが発生しました(i)。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 107);                    
                    System.Windows.Forms.MessageBox.Show("コマンド実行中にエラーが発生しました。");
                }
            }
        }
    
        /*コネクタを停止中の状態へ変更*/
        private void connectorUninitialized(String connectorName)
        {
            Guid id = new Guid(searchConnectorIdByName(connectorName));/*コネクタIDの取得*/
            MonitoringConnector connector = omcf.GetMonitoringConnector(id);
            // Mirrors connectorInitialized: an uninitialized connector is only reported. Otherwise
            // Uninitialize is called, and a failure is logged as event 108.
            if (connector.Initialized == false){
                System.Console.WriteLine("  The state of connector is alerady \"Uninitialized\"");
            }
            else{
                try{
                    connector.Uninitialize();
                    System.Console.WriteLine("  The state of connector is changed to \"Uninitialized\"");
                }catch(System.Exception e){
                    System.Console.WriteLine("　Error (Uninitialize)\r\n");/*コネクタ状態変更失敗時、エラーを表示しアプリケーション終了*/
                    System.Console.WriteLine("  ********** ERROR **********");
                    System.Console.WriteLine("  Message :" + e.Message);
                    elog.error("コネクタ\"" + connector.Name + "\"の状態変更中にエラーが発生しました(u)。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 108);                      
                    System.Windows.Forms.MessageBox.Show("コマンド実行中にエラーが発生しました。");
                }
            }
        }

        /*コネクタの詳細情報を表示*/
        private void getConnectorInfo(String connectorName)
        {
            Guid id = new Guid(searchConnectorIdByName(connectorName));/*コネクタIDの取得*/
            MonitoringConnector connector = omcf.GetMonitoringConnector(id);
            System.Console.WriteLine("  Connector name  : " + connector.Name);
            System.Console.WriteLine("  Connector id    : " + connector.Id);
            if(connector.Initialized == true){  /*コネクタの状態による処理の振り分け*/
                System.Console.WriteLine("  Connector state : Initialized");
                // Alerts are fetched only for an initialized connector; the printed count is the
                // size of the collection that GetMonitoringAlerts returns.
                ReadOnlyCollection<ConnectorMonitoringAlert> alerts = connector.GetMonitoringAlerts();/*データセントリックに対して送られたアラートのコレクションの格納*/
                System.Console.WriteLine("  Alert count     : " + alerts.Count + "\r\n");
            }else{
                System.Console.WriteLine("  Connector state : Uninitialized \r\n");
            }
        }

        /*コネクタ設定パラメータ(名前)からコネクタID(GUID)を探す*/
        public String searchConnectorIdByName(String connectorName)
        {
            // Linear scan over all connectors with an exact, case-sensitive comparison; if names
            // repeat, the first match wins.
            ReadOnlyCollection<MonitoringConnector> connectors = omcf.GetMonitoringConnectors();
            
            foreach (MonitoringConnector connector in connectors){              /*コネクタのコレクションが存在するとき*/
                if (connector.Name == connectorName){
                    return connector.Id.ToString();                             /*コネクタIDを返す*/
                }
            }
            // Null signals no match. Callers do not test for it but let new Guid(null) throw,
            // which Main reports as connector not found.
            return null;
        }
        
        /*コネクタに関連づけられたサブスクリプションの確認*/
        public bool checkSubscription(Guid connectorID)
        {
            // Returns true at the first subscription whose MonitoringConnectorId equals the given
            // ID; an empty collection gives false.
            ReadOnlyCollection<MonitoringConnectorSubscription> subscriptions= omcf.GetConnectorSubscriptions();
            if (subscriptions.Count != 0){
                foreach(MonitoringConnectorSubscription subscription in subscriptions){
                    if (connectorID == subscription.MonitoringConnectorId){
                        return true;
                    }
                }
            }
            return false;
        }

        /*コネクタの削除に伴うサブスクリプションの削除*/
        public void deleteSubscription(Guid connectorID)
        {
            ReadOnlyCollection<MonitoringConnectorSubscription> subscriptions= omcf.GetConnectorSubscriptions();
            // Every subscription pointing at the connector is deleted, not only the first. A
            // failure for one is logged and shown, and the loop continues with the rest.
            foreach(MonitoringConnectorSubscription subscription in subscriptions){
                if (subscription.MonitoringConnectorId == connectorID){
                    /*コネクタに関連づけられているサブスクリプションの削除*/
                    try{
                        omcf.DeleteConnectorSubscription(subscription);
                    }catch(System.Exception e){             
                        // Each run executes one command and only setupConnector sets the connector
                        // field, so on the cleanup path it is null. The message then shows the
                        // connector ID instead of a name.
                        elog.error("コネクタ\"" + (connector != null ? connector.Name : connectorID.ToString()) + "\"に関連づけられたサブスクリプションの削除中に、予期しないエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 108);
                        System.Windows.Forms.MessageBox.Show("コマンド実行中にエラーが発生しました。");                                
                    }
                }
            }
        }
    }
}
