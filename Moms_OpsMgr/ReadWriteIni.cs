/*
 * Reads the polling interval and language settings from settings.ini in the install directory
 * through the Win32 GetPrivateProfileString call. IniReader asks ReadWriteIni for a key's raw text
 * of bounded length. It then rejects a leading zero, text that does not parse as an int, and
 * values out of range, each time falling back to a default and writing an information entry to the
 * event log. ReadWriteIni holds only the file path and returns the given default text when the
 * section or key is absent.
 */
namespace Moms_OpsMgr
{
    using System;
    using System.Text;
    using System.Runtime.InteropServices;

    class IniReader
    {
        private ReadWriteIni reader;
        public Log log;
        public Eventlog elog;

        internal IniReader()
        {
            this.log = new Log("Settings");
            this.elog = new Eventlog();
            InstallPath installPath = new InstallPath("Read INI file");
            this.reader = new ReadWriteIni(installPath.returnPath + "settings.ini");
        }

        /// <summary>
        /// "settings.ini"からPoolingInterval(Adapter<-OpsMgr間の接続確認頻度)を取得するメソッド
        /// </summary>
        /// <returns> 1000より大きく30000より小さい値 : 正常に値を取得できた場合の返り値
        /// <para>    5000                           : 値の取得に失敗した場合の返り値</para></returns>
        internal int readPoolingInterval()
        {
            int result;
            string section = "OpsMgr Adapter";
            string key = "PoolingInterval";
            // A read of six characters fits the largest accepted value, 29999.
            int nSize = 6;
            string data = this.reader.ReadIniStr(section, "5000", key, nSize);

            // A leading zero is refused. For example, "0500" is replaced by "5000" instead of
            // being parsed as 500.
            if (zeroHeadCheck(data))
            {
                data = "5000";
                elog.info("\"settings.ini\"で指定された\"PoolingInterval\"の設定値の入力形式が正しくありません。デフォルト値\"PoolingInterval=5000\"を設定しました。", 4);
            }
            try
            {
                // int.Parse throws on text such as "5s", and the catch replaces it with 5000.
                // Event IDs 4, 5 and 6 tell the three fallbacks apart.
                result = int.Parse(data);
            }
            catch (Exception)
            {
                result = 5000;
                elog.info("\"settings.ini\"で指定された\"PoolingInterval\"の設定値の入力形式が正しくありません。デフォルト値\"PoolingInterval=5000\"を設定しました。", 5);
            }

            // Both bounds are excluded, so 1000 and 30000 are refused while 1001 and 29999 are
            // kept. The caller passes the value to Thread.Sleep as milliseconds.
            if (result <= 1000 || result >= 30000)
            {
                elog.info("\"settings.ini\"で指定された\"PoolingInterval\"の設定値は許容範囲外の値です。デフォルト値\"PoolingInterval=5000\"を設定しました。", 6);
                result = 5000;
            }
            return result;
        }

        internal int readLanguage()
        {
            int result;
            string section = "OpsMgr Adapter";
            string key = "Language";
            // Two characters are read, so "12", for example, parses and then fails the range check
            // below.
            int nSize = 2;
            string data = this.reader.ReadIniStr(section, "2", key, nSize);

            if (zeroHeadCheck(data))
            {
                data = "2";
                elog.info("\"settings.ini\"で指定された\"Language\"の設定値の入力形式が正しくありません。デフォルト値\"Langage=2\"を設定しました。", 7);
            }
            try
            {
                result = int.Parse(data);
            }
            catch (Exception)
            {
                result = 2;
                elog.info("\"settings.ini\"で指定された\"Language\"の設定値の入力形式が正しくありません。デフォルト値\"Langage=2\"を設定しました。", 8);
            }

            // Only 1 and 2 are kept, and anything else becomes 2. Event IDs 7, 8 and 9 mark the
            // three fallbacks for this key.
            if (result != 1 && result != 2)
            {
                result = 2;
                elog.info("\"settings.ini\"で指定された\"Language\"の設定値は許容範囲外の値です。デフォルト値\"Langage=2\"を設定しました。", 9);
            }
            return result;
        }

        /// <summary>
        /// 文字列の先頭が0か確認するメソッド
        /// </summary>
        /// <param name="inputValue">"settings.ini"から取得した文字列</param>
        /// <returns>true  : 先頭に0がある場合の返り値
        /// <para> false : 先頭に0がない場合の返り</para></returns>
        private bool zeroHeadCheck(string inputValue)
        {
            // An empty value has no first character, so inputValue[0] throws
            // IndexOutOfRangeException. Monitoring.start catches this and uses the default.
            if (inputValue[0] == '0')
            {
               return true;
            }
            return false;
        }
        
    }

    /// <summary>
    /// Binds one INI file path to GetPrivateProfileString.
    /// </summary>
    class ReadWriteIni
    {
        /// <summary>
        /// INIファイルのPath指定
        /// </summary>
        private string path;
        #region INIファイルの単純な取得
        /// <summary>
        /// INIファイルより、特定のキーの値を取得する
        /// </summary>
        /// <param name="lpAppName"> セクション名</param>
        /// <param name="lpKeyName"> キー名</param>
        /// <param name="lpDefault"> 文字列</param>
        /// <param name="lpReturnedString"> 文字列取得用StringBuilder</param>
        /// <param name="nSize"> 文字列取得用StringBuilderに設定された領域幅</param>
        /// <param name="lpFileName"> iniファイル名(ファイルパス)</param>
        /// <returns></returns>
        [DllImport("KERNEL32.DLL")]
        private static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName
            );
        #endregion
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="path">iniファイルの絶対パス</param>
        internal ReadWriteIni(string path)
        {
            this.path = path;
        }

        #region INIファイルから値を取得し、最大文字数を超える場合は初期化値を返却
        /// <summary>
        /// INIファイルから値を取得し、最大文字数を超える場合は初期化値を返却
        /// <para> INI取得時に使用</para>
        /// </summary>
        /// <param name="section"> セクション名</param>
        /// <param name="lpDefault"> 初期化値になる文字列</param>
        /// <param name="key"> キー名</param>
        /// <param name="nSize"> 最大バッファ文字数</param>	
        /// <returns> 最大文字数以内 :戻り値に値を設定
        /// <para>    最大文字数超過 :戻り値に初期化値を設定</para></returns>
        internal string ReadIniStr(string section,              // セクション
                              string lpDefault,            // 文字列
                              string key,                  // キー
                              int nSize)                   // 最大文字数
        {
            StringBuilder sb = new StringBuilder();
            // The size passed to the native call is nSize + 1, so up to nSize characters fit
            // beside the terminating null.
            GetPrivateProfileString(section, key, lpDefault, sb, (uint)(nSize + 1), path);

            if (sb.Length > nSize)
            {
                return lpDefault;
            }
            return sb.ToString();
        }
        #endregion
    }

}
