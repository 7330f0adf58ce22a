/*
 * Appends text to OpsMgrAdapterLog.txt in the install directory in Shift_JIS and rotates the file
 * once it grows past the size limit. Each write opens, appends and closes the file. change then
 * compares the size with the limit and, when it is over, moves the log to a .bak file, replacing
 * any earlier one, and creates an empty log. A failed write turns off all further writes for the
 * process through a static flag and stops monitoring.
 */
namespace Moms_OpsMgr
{
    using System;
    using System.IO;
    using System.Text;


    class Log
    {

        /*定数*/
        private static bool writable = true;
        /// <summary>
        /// The limit is 1024000 bytes. Rotation happens only when the size is strictly greater, and
        /// the check runs after each write, so the file can pass the limit by one message.
        /// </summary>
        private long maxFileSize;          //ログファイルのサイズの閾値
        private string installDirectoryPath;
        public string logPath;
        private string bakPath;
        private Eventlog elog;

        /// <summary>
        /// index only labels the InstallPath lookup. Both paths are fixed here for the life of the
        /// instance.
        /// </summary>
        internal Log(string index)   //使用:メソッドを呼ぶ度、コンストラクタで初期化　ログファイルをファイルサイズに応じて切り替えを行うメソッド
        {
            this.elog = new Eventlog();
            this.maxFileSize = 1024000;             //=1MB /使用：ログファイルの空きを調べるメソッド
            InstallPath install = new InstallPath("Write Logfile (Index: " + index + " )");
            this.installDirectoryPath = install.returnPath;
            this.logPath = this.installDirectoryPath + "OpsMgrAdapterLog.txt";
            this.bakPath = this.installDirectoryPath + "OpsMgrAdapterLog.txt.bak";
        }


        /// <summary>
        /// ログファイルの空きを調べるメソッド
        /// <para> return 正常値           : ログファイルの空量　</para>
        /// </summary>
        internal long fileSizeCheck()
        {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(logPath);
            // The length is in bytes. FileInfo.Length throws FileNotFoundException if the log is
            // absent, and write's catch handles that when it is called from there.
            return fileInfo.Length;
        }
        /// <summary>
        /// 新規にログファイルの作成
        /// </summary>
        internal void make()
        {
            Encoding sjisEnc = Encoding.GetEncoding("Shift_JIS");
            // Opening with append set to false creates or truncates the file, which leaves an
            // empty log.
            StreamWriter sw = new StreamWriter(logPath, false, sjisEnc);
            sw.Close();
        }

        /// <summary>
        /// ログファイルの削除
        /// </summary>
        internal void delete(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        /// <summary>
        /// パスにあるファイルのリネーム
        /// </summary>
        internal void rename(string oldPath, string newPath)
        {
            // File.Move fails if the target exists, so the previous backup is deleted first.
            this.delete(newPath);                       //一つ前のログファイルを削除する
            System.IO.File.Move(oldPath, newPath);   
        }

        /// <summary>
        /// ログファイルを切り替え、古いログファイルは.bak ファイルへリネーム
        /// </summary>
        internal long change()
        {
            long fileSizeNow = this.fileSizeCheck();
            if (fileSizeNow > this.maxFileSize)           //ログファイルの取り替え
            {
                this.rename(this.logPath, this.bakPath);          //使用：ファイルのリネームするメソッド          
                this.make();                                      //使用：ログファイルを作成する

                // The rotation is reported as an information entry with event ID 3.
                elog.info("ログファイルを切り替えました。現行のログファイルは \""+this.bakPath+"\" に保存されました。",3);
            }

            return fileSizeNow;
        }

        /// <summary>
        /// ログファイルに文字列を書き込む
        /// </summary>
        /// <param name="message">書き込む文字列</param>
        internal void write(string message)
        {
            if (writable)
            {
                try
                {

                    Encoding sjisEnc = Encoding.GetEncoding("Shift_JIS");
                    // Append mode creates the file if it is missing.
                    StreamWriter sw = new StreamWriter(this.logPath, true, sjisEnc);

                    sw.Write(message);
                    sw.Close();
                    // For example, a log at 1,023,990 bytes that receives a 20-byte line grows to
                    // 1,024,010 bytes, which is above the limit, so it is moved to .bak.
                    this.change();

                }
                catch (System.Exception e)
                {
                    elog.error("ログファイル\"OpsMgrAdapterLog.txt\"の書き込み中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 16);
                    // writable is static, so after one failure every Log instance stops writing
                    // for the rest of the process.
                    writable = false;
                    Monitoring monitoring = new Monitoring();
                    monitoring.stop();
                }
            }
        }
    }
}
