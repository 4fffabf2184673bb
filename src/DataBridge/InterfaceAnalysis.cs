/*
 * Loads the server's web interfaces, each a name and a URL, from Interfaces.json in the program
 * folder when the class is first used. If the file is missing or malformed, that first access
 * throws a type initialization error.
 */
using CommonUtils.Common;
using System.Collections.Generic;
using System.IO;

namespace DataBridge
{
    /// <summary>
    /// 服务端的WEB接口，读自程序目录的Interfaces.json
    /// </summary>
    public class InterfaceAnalysis
    {
        public static List<INTF> INTFs = JsonUtils.FromJSON<List<INTF>>(FileUtils.ReadTxTContent(Path.Combine(MachineUtils.CurrentFolder, "Interfaces.json")));
    }

    public class INTF
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
