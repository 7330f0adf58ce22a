/*
 * Keeps a record of alert IDs in IDdata.xml in the install directory, so a caller can test whether
 * an alert ID is recorded, add one, or remove one. Each call reopens the file from disk. check
 * reads it through an XPath query, while write and remove load it into an XmlDocument, change it
 * and save it back. The file must already exist with a root element. On failure check returns
 * false, and write and remove log the error and call stop on a new Monitoring instance.
 */
namespace Moms_OpsMgr
{
    using System;
    using System.Xml;
    using System.Xml.XPath;

    class IdData
    {
        /// <summary>
        /// Full path of the XML file, built once in the constructor by appending the file name to
        /// returnPath with no separator added.
        /// </summary>
        string xmlPath;
        Log log;
        Eventlog elog;
        InstallPath installPath;

        internal IdData()
        {
            this.log = new Log("Write XML file");
            this.elog = new Eventlog();
            this.installPath = new InstallPath("XML file");
            this.xmlPath = this.installPath.returnPath + "IDdata.xml";
        }

        /// <summary>
        /// 通知IDがIDfileに存在するかチェックする関数
        /// <para>メソッド使用条件：IDfileが存在すること</para>
        /// </summary>
        /// <param name="alertId">アラートID</param>
        /// <returns>true : 存在する場合 
        /// <para> false 存在しない場合、またはエラー時 </para> </returns>
        internal bool check(string alertId)
        {
            
            // Any exception, such as a missing or malformed file, becomes a false result after an
            // event log entry with ID 11, so false does not tell absence apart from failure.
            try
            {
                XPathDocument doc = new XPathDocument(xmlPath);
                XPathNavigator nav = doc.CreateNavigator();
                // The ID is placed inside single quotes in the expression, and an Alert element at
                // any depth counts. For example, alertId "abc" gives //Alert[@Id='abc'].
                XPathNodeIterator result = (XPathNodeIterator)nav.Evaluate("//Alert[@Id='" + alertId + "']");
                
                // Count is the number of matching nodes, so one or more matches return true.
                if (result.Count > 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                elog.error("\"IDdata.xml\"からGUIDが\"" + alertId + "\"であるアラートの検索中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 11);
                return false;
            }

            return false;
        }

        /// <summary>
        /// IDデータを書き込む関数
        /// <para>メソッド使用条件：IDfileが存在すること</para>
        /// </summary>
        /// <param name="alertId">アラートID</param>
        /// <param name="alertName">アラート名</param>
        internal void write(string alertId, string alertName,string time)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(xmlPath);
                // Each call appends a new Alert element whose text is the alert name and whose Id
                // and TimeRaised attributes hold the given values. No existing entry is looked
                // for, so writing the same ID twice gives two elements.
                XmlElement newElem = xDoc.CreateElement("Alert");
                newElem.AppendChild(xDoc.CreateTextNode(alertName));
                newElem.SetAttribute("Id", alertId);          //attributeをセット
                newElem.SetAttribute("TimeRaised", time);
                // The element is added under the document root, so the file must already have one.
                xDoc.DocumentElement.AppendChild(newElem);
                xDoc.Save(xmlPath);
            }
            catch (Exception e)
            {
                elog.error("\"IDdata.xml\"にGUIDが\"" + alertId + "\"であるアラートの情報を出力しているときにエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 12);

                log.write(System.DateTime.Now + " XMLwrite       : ******************************************************************** \r\n");
                log.write(System.DateTime.Now + " XMLwrite       : !! ERROR !! \r\n");
                log.write(System.DateTime.Now + " XMLwrite       : Exception detail : " + e.ToString() + "\r\n");
                log.write(System.DateTime.Now + " XMLwrite       : Message          : " + e.Message + "\r\n");
                log.write(System.DateTime.Now + " XMLwrite       : ******************************************************************** \r\n");

                // On failure the error goes to the event log with ID 12 and to the text log, and
                // then a fresh Monitoring instance is created just to call its stop.
                Monitoring monitoring = new Monitoring();
                monitoring.stop();
                
            }

        }


        /// <summary>
        /// IDファイル内にあるXMLデータの削除処理
        /// </summary>
        /// <param name="alertId">アラートID</param>
        internal void remove(string alertId)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(xmlPath);
                XmlElement root = xDoc.DocumentElement;
                
                // This is the same match as in check, and every Alert with the given Id is
                // selected.
                XmlNodeList nl = xDoc.SelectNodes("//Alert[@Id='" + alertId + "']");  //通知IDの検索
                
                if (nl.Count > 0)
                {
                    for (int i = 0; i < nl.Count; i++)
                    {
                        // RemoveChild is called on the root, so the matched elements are expected
                        // to be direct children of it, as write places them.
                        root.RemoveChild(nl.Item(i));
                    }
                }
                
                // The file is saved even when nothing matched, which rewrites it unchanged.
                xDoc.Save(xmlPath);
            }
            catch (Exception e)
            {
                elog.error("\"IDdata.xml\"からGUIDが\"" + alertId + "\"であるアラート情報を削除しているときにエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 13);

                log.write(System.DateTime.Now + " XMLwrite       : ******************************************************************** \r\n");
                log.write(System.DateTime.Now + " XMLwrite       : !! ERROR !! \r\n");
                log.write(System.DateTime.Now + " XMLwrite       : Exception detail : " + e.ToString() + "\r\n");
                log.write(System.DateTime.Now + " XMLwrite       : Message          : " + e.Message + "\r\n");
                log.write(System.DateTime.Now + " XMLwrite       : ******************************************************************** \r\n");

                // The failure handling is the same as in write, but with event ID 13.
                Monitoring monitoring = new Monitoring();
                monitoring.stop();
            }
        }

    }
}
