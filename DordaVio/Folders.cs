namespace DordaVio
{
    using System;
    using System.IO;

    /// <summary>
    /// The user's folders the applications keep their files in.
    /// </summary>
    public static class Folders
    {
        private const string s_companyFolderName = "Lorlaria";

        /// <summary>
        /// The folders <see cref="GetFolderPath(SpecialFolder, bool)"/> knows.
        /// </summary>
        public enum SpecialFolder
        {
            /// <summary>The user's roaming application data.</summary>
            ApplicationData,

            /// <summary>The user's documents.</summary>
            MyDocuments,

            /// <summary>The company's folder in the user's local application data.</summary>
            Local_ApplicationData_VI,
        }

        /// <summary>
        /// Gets the path of a folder.
        /// </summary>
        public static string GetFolderPath(SpecialFolder folder)
        {
            return GetFolderPath(folder, false);
        }

        /// <summary>
        /// Gets the path of a folder, creating it first when asked to.
        /// </summary>
        public static string GetFolderPath(SpecialFolder folder, bool create)
        {
            string path;
            switch (folder)
            {
                case SpecialFolder.ApplicationData:
                    path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    break;
                case SpecialFolder.MyDocuments:
                    path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    break;
                case SpecialFolder.Local_ApplicationData_VI:
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), s_companyFolderName);
                    break;
                default:
                    throw new UnexpectedEnumValueException(nameof(folder), (int)folder, typeof(SpecialFolder));
            }

            if (create)
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }
    }
}
