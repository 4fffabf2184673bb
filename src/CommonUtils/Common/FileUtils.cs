/*
 * Reads a whole text file into one string; InterfaceAnalysis uses it to load Interfaces.json.
 */
using System.IO;

namespace CommonUtils.Common
{
    public static class FileUtils
    {
        public static string ReadTxTContent(string path) => File.ReadAllText(path);
    }
}
