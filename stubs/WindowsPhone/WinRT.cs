// Stand-in for the WinRT calls the library makes on Windows Phone 8: the installed package's
// folder, the store's id of this app, and AuthWinRT, the native component that answers the
// server's app authenticity challenge. Its answer here is an HMAC-SHA256 of the challenge data
// keyed with the app id and the store app id, which the server stand-in computes the same way.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public static Package Current { get; } = new Package();

        public Windows.Storage.StorageFolder InstalledLocation { get; } = new Windows.Storage.StorageFolder(AppContext.BaseDirectory.TrimEnd('/', '\\'));
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Windows.ApplicationModel.Store
{
    public static class CurrentApp
    {
        /// <summary>The product id of this app in the store.</summary>
        public static Guid AppId { get; } = new Guid("6a3c2f0e-8d1b-4c57-9e2a-3b7f4d5c6e81");
    }
}

namespace AuthWinRT
{
    public class ProccessAppAuthClass
    {
        public string appAuth(string challengeData, string appId, string storeAppId)
        {
            byte[] key = Encoding.UTF8.GetBytes(appId + ":" + storeAppId);
            return Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(challengeData)));
        }
    }
}
