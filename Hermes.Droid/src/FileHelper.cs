using System;
using System.IO;
using Hermes.Forms;

namespace Hermes.Droid
{
    /// <summary>
    /// Files of the app: its personal folder, and the base URL of pages built from local HTML.
    /// </summary>
    public class FileHelper : IFileHelper
    {
        public string GetLocalFilePath(string filename)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), filename);
        }

        public string GetBaseUrl()
        {
            return "file:///android_asset/";
        }
    }
}
