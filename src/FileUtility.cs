using System;
using System.IO;

namespace FedexOnlineServiceHelper
{
    /// <summary>
    /// Names and writes the label and manifest files, all kept in a Labels folder under the
    /// program's base directory.
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// Full path of name.extension in the Labels folder; the file itself is not touched.
        /// </summary>
        public static string GenerateLabelFileName(string name, string extension)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Labels", name + "." + extension);
        }

        /// <summary>
        /// Writes the bytes, creating the folder and replacing a file of that name. On failure the
        /// exception's message goes into message and false is returned.
        /// </summary>
        public static bool MakeNewFile(string fileName, byte[] content, ref string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllBytes(fileName, content);
                return true;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                return false;
            }
        }
    }
}
