using System;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;

namespace IBM.Fenmeto.DirectUpdate
{
    /// <summary>
    /// Unpacks the downloaded update package into the isolated store.
    /// </summary>
    internal class UnzipAndListFilesFolders
    {
        private static string DOWNLOADED_ZIP_FILE_NAME = "assets.zip";

        /// <summary>
        /// Extracts every entry of assets.zip into the isolated store, keeping the entries' folders
        /// and replacing older files. Runs off the UI thread; true when every entry was written.
        /// </summary>
        public static Task<bool> unzipToIsolatedStoreLocSharpGISLib()
        {
            return Task.Run(() =>
            {
                try
                {
                    IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                    using (IsolatedStorageFileStream zipStream = isoStore.OpenFile(DOWNLOADED_ZIP_FILE_NAME, FileMode.Open, FileAccess.Read))
                    using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string folder = Path.GetDirectoryName(entry.FullName);
                            if (!String.IsNullOrEmpty(folder))
                            {
                                isoStore.CreateDirectory(folder);
                            }
                            // An entry without a name is a folder.
                            if (entry.Name.Length == 0)
                            {
                                continue;
                            }
                            using (Stream source = entry.Open())
                            using (IsolatedStorageFileStream destination = isoStore.OpenFile(entry.FullName, FileMode.Create))
                            {
                                source.CopyTo(destination);
                            }
                        }
                    }
                    return true;
                }
                catch (Exception e)
                {
                    WLUtils.LOG("Unzipping assets.zip failed", e);
                    return false;
                }
            });
        }
    }
}
