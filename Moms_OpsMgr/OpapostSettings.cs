/*
 * Holds the field values for an alert posted through an installed agent's opapost2.exe. Fixed
 * values are kept as string constants, and the node, message text, message type and domain key can
 * be set by callers. The constructor reads the agent's install directory from HKLM and builds the
 * full program path. Every value, numbers included, is held as a string. The properties are
 * read-only apart from the four settable ones.
 */
namespace Moms_OpsMgr
{
    using Microsoft.Win32;

    class OpapostSettings
    {
        /*固定値格納用定数*/
        private const string opaDatatype     = "0";
        private const string opaCategory     = "OpsMgr";
        private const string opaOstype       = "0xffff";
        private const string opaAttribute    = "2"; 
        private const string opaFilflg       = "0";
        private const string opaReplyid      = "0";
        private const string opaDomnum       = "0";   
        private const string opaDomtype      = "7";    
        private const string opaSubmsgnum    = "0";
        private const string opaMsgcolor     = "0xff"; 
        private const string opaBackcolor    = "0xff"; 
        private const string opaVoicenum     = "0";
        private const string opaBlocknum     = "0";
        private const string opaHappentime   = "1";
        private const string opaHostflg     = "0";

        /*可変値*/
        private string opaPath;
        /// <summary>
        /// These four variable fields stay null until they are set through their properties.
        /// </summary>
        private string opaNode;
        private string opaMsgtext;
        private string opaMsgtype;
        private string opaDomkey;

        internal OpapostSettings()
        {
            RegistryKey localMachine = Registry.LocalMachine;
            // The agent's key is under the Wow6432Node view of HKLM on a 64-bit system, and under
            // SOFTWARE itself on a 32-bit one.
            RegistryKey agentKey = localMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Pelvitia\\MpWalker\\CurrentVersion\\MpOpagt\\")
                ?? localMachine.OpenSubKey("SOFTWARE\\Pelvitia\\MpWalker\\CurrentVersion\\MpOpagt\\");
            // If the key or PathName is absent, ToString throws NullReferenceException out of the
            // constructor.
            this.opaPath = agentKey.GetValue("PathName").ToString() + "\\bin\\opapost2.exe";
            // The key is closed once PathName has been read, and only the built path is kept.
            agentKey.Close();
        }

        /// <summary>
        /// The path is fixed at construction. For example, a PathName of C:\Agent gives
        /// C:\Agent\bin\opapost2.exe.
        /// </summary>
        internal string OpaPath { get { return opaPath; } }
        internal string OpaDatatype { get { return opaDatatype; } }
        internal string OpaNode {get { return opaNode; } set { opaNode = value; } }
        internal string OpaCategory { get { return opaCategory; } }
        internal string OpaMsgtext {get { return opaMsgtext; }  set { opaMsgtext = value; } }  
        internal string OpaOstype { get { return opaOstype; } }
        internal string OpaAttribute { get { return opaAttribute; } }
        internal string OpaFilflg { get { return opaFilflg; } }
        internal string OpaReplyid { get { return opaReplyid; } }
        internal string OpaDomnum { get { return opaDomnum; } }
        internal string OpaDomtype { get { return opaDomtype; } }
        internal string OpaSubmsgnum { get { return opaSubmsgnum; } }
        internal string OpaMsgcolor { get { return opaMsgcolor; } }
        internal string OpaBackcolor { get { return opaBackcolor; } }
        internal string OpaVoicenum { get { return opaVoicenum; } }
        internal string OpaBlocknum { get { return opaBlocknum; } }
        internal string OpaMsgtype { get { return opaMsgtype; } set { opaMsgtype = value; } }
        internal string OpaHappentime { get { return opaHappentime; } }
        internal string OpaDomkey {get { return opaDomkey; } set { opaDomkey = value; } }
        internal string OpaHostflg { get { return opaHostflg; } }
        
    }
}
