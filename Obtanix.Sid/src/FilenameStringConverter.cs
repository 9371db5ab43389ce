namespace Obtanix.Sid
{
    /// <summary>
    /// Converts strings to and from names that are safe for the file system.
    /// </summary>
    public class FilenameStringConverter
    {
        /// <summary>
        /// String of all reserved characters in the filename.
        /// </summary>
        private const string Reserved = "\\/:*?\"<>|";

        /// <summary>
        /// An array of safe strings to replace characters reserved by the file system.
        /// </summary>
        private static readonly string[] Replacement =
            {"%5c", "%2f", "%3a", "%2a", "%3f", "%22", "%3c", "%3e", "%7c"};

        /// <summary>
        /// Converts a string into no-reserved names.
        /// </summary>
        /// <param name="rawString">string to convert.</param>
        /// <returns>String with unsupported file system characters replaced.</returns>
        public static string Encode(string rawString)
        {
            string safeString = rawString;
            for (int index = 0; index < safeString.Length; index++)
            {
                var keyIndex = Reserved.IndexOf(safeString[index]);
                if (keyIndex >= 0)
                {
                    safeString = safeString.Remove(index, 1);
                    safeString = safeString.Insert(index, Replacement[keyIndex]);
                    index += Replacement[keyIndex].Length - 1;
                }
            }
            return safeString;
        }

        /// <summary>
        /// Converts a string back to the original form.
        /// </summary>
        /// <param name="filename">string to convert.</param>
        /// <returns>String copy of the name with the unsupported file system names reverted to their original characters.</returns>
        public static string Decode(string filename)
        {
            string rawString = filename;
            for (int index = 0; index < Replacement.Length; index++)
            {
                rawString = rawString.Replace(Replacement[index].ToLower(), new string(Reserved[index], 1));
                rawString = rawString.Replace(Replacement[index].ToUpper(), new string(Reserved[index], 1));
            }
            return rawString;
        }
    }
}
