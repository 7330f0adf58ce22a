/*
 * Creates, writes, reads and deletes string values under a fixed key in HKEY_LOCAL_MACHINE through
 * direct Advapi32 calls, asking for the 64-bit view. Each internal operation opens the key, does
 * one call and closes the handle. setRegOperations appends "<END>" to the stored text, and
 * readRegOperations cuts the text at that marker. Only values stored with the marker can be read
 * back this way.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Moms_OpsMgr
{
    class Wow64
    {
        //--------------------
        // API declaration
        //--------------------

        // Reg**A関数は WinNT系のOSでは、
        // RegCreateKeyExW、RegSetValueExW、RegQueryValueExW、RegDeleteValueW、RegCloseKeyのラッパーに過ぎない。
        // つまりUSASCII(SJIS)⇒UNICODE   UNICODE⇒USASCII(SJIS)の変換コストが発生する(おそらくわずか)

        [DllImport("Advapi32.DLL", CharSet = CharSet.Ansi)]
        static extern int RegCreateKeyEx(uint hkey, string lpSubKey, uint Reserved, string lpClass, uint dwOptions, uint samDesired, uint lpSecurityAttributes, ref uint phkResult, ref uint lpdwDisposition);
        [DllImport("Advapi32.DLL", CharSet = CharSet.Ansi)]
        static extern int RegSetValueEx(uint hKey, string lpValueName, uint Reserved, uint dwType, string lpData, uint cbData);
        [DllImport("Advapi32.DLL", CharSet = CharSet.Ansi)]
        static extern int RegQueryValueEx(uint hKey, string lpValueName, IntPtr lpReserved, ref uint lpType, ref byte lpData, ref uint lpcbData);
        [DllImport("Advapi32.DLL", CharSet = CharSet.Ansi)]
        static extern int RegDeleteValue(uint hKey, string lpValueName);
        [DllImport("Advapi32.DLL", CharSet = CharSet.Ansi)]
        static extern int RegCloseKey(uint hKey);

        //--------------------
        // Method
        //--------------------
        private static uint openRegistry()
        {
            // レジストリキーの作成
            uint hkey = 0x80000002; // HKEY_LOCAL_MACHINE
            //以下パスは半角カナに対応していないので英字で記述している。
            string SubKey = @"SOFTWARE\Pelvitia";
            uint Reserved = 0;
            string ClassKey = null;
            uint dwOption = 0; // REG_OPTION_NON_VOLATILE
            uint samDesired = 0xF013F; // KEY_ALL_ACCESS | KEY_WOW64_64KEY
            uint lpSecurityAttributes = 0;
            uint phkResult = 0;
            uint lpdwDisposition = 0;
            // The key is created if it is absent. The handle comes back in phkResult and must be
            // closed by closeRegistry.
            RegCreateKeyEx(hkey, SubKey, Reserved, ClassKey, dwOption, samDesired, lpSecurityAttributes, ref phkResult, ref lpdwDisposition);

            return phkResult;
        }

        private static void setRegistry(uint hkey, string lpValueName, string lpData)
        {
            // デフォルト値の設定
            uint Reserved = 0;
            uint dwType = 1; // レジストリ値の種類 (REG_SZ)
            // Example: "C:\App\<END>" has 12 characters, so cbData is 25.
            uint cbData = (uint)((lpData.Length * 2) + 1);
            RegSetValueEx(hkey, lpValueName, Reserved, dwType, lpData, cbData);
        }

        private static string readRegistry(uint hkey, string lpValueName)
        {
            uint pulType = 0;
            // pulSize passes the buffer size in, and the call writes back the bytes used.
            uint pulSize = 1024;
            // データ読み込み
            byte[] data = new byte[1024];

            // ref data[0] hands the call the address of the first array element as the output
            // buffer.
            RegQueryValueEx(hkey, lpValueName, System.IntPtr.Zero, ref pulType, ref data[0], ref pulSize);

            // Decodes all 1024 bytes with code page 932, so the unused zero bytes become '\0'
            // characters after the value.
            return Encoding.GetEncoding(932).GetString(data);
        }

        private static void deleteRegistry(uint hkey, string lpValueName)
        {
            // キー値の削除
            RegDeleteValue(hkey, lpValueName);
        }

        private static void closeRegistry(uint hkey)
        {
            RegCloseKey(hkey);
        }

        internal Eventlog elog;

        public Wow64()
        {
            elog = new Eventlog();
        }

        internal void setRegOperations(string keyName, string keyValue)
        {
            uint hkey = openRegistry();
            // The marker lets a later read find where the value ends within the zero-padded
            // buffer.
            setRegistry(hkey, keyName, keyValue + "<END>");
            closeRegistry(hkey);

        }
        internal string readRegOperations(string keyName)
        {
            uint hkey = openRegistry();
            string buf = readRegistry(hkey, keyName);
            closeRegistry(hkey);
            // When the marker is missing, IndexOf returns -1 and Remove throws
            // ArgumentOutOfRangeException.
            int indexEnd = buf.IndexOf("<END>", 0);
            string path = buf.Remove(indexEnd);

            return (path);
        }
        internal void delRegOperations(string keyName)
        {
            uint hkey = openRegistry();
            deleteRegistry(hkey, keyName);
            closeRegistry(hkey);
        }
    }
}
