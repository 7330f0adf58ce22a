using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Moms_OpsMgr
{
    class InstallPath
    {
        Eventlog elog;
        string path;

        internal InstallPath(string caller)
        {
            elog = new Eventlog();

            try
            {
                RegistryKey lm = Registry.LocalMachine;

                // CreateSubKey opens the key for writing and creates it if absent; a missing value
                // makes ToString throw and leaves path null.
                // The key is closed on leaving this block, also when a missing value throws.
                using (RegistryKey rKey = lm.CreateSubKey(@"SOFTWARE\Pelvitia\"))
                {
                    string instPath = rKey.GetValue("OpsMgr_Path").ToString();
                    // The stored value ends with an "<END>" marker written by Wow64.setRegOperations;
                    // IndexOf returning -1 makes Remove throw, which is caught here.
                    int indexEnd = instPath.IndexOf("<END>", 0);
                    path = instPath.Remove(indexEnd);
                    rKey.Close();
                }

                lm.Close();
            }
            catch (Exception ex)
            {
                elog.error("インストールディレクリの取得中にエラーが発生しました。\r\nエラーの詳細は以下のとおりです。\r\n" + caller + "\r\n" + ex.Message, 1);
            }
        }

        internal string returnPath
        {
            get { return path; }
        }
    }
}
