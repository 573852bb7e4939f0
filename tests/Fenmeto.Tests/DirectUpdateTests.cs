using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FenmetoServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenmeto.Tests
{
    /// <summary>Direct update of the app's web files from packages the server stand-in serves.</summary>
    [Collection("server")]
    public sealed class DirectUpdateTests : IDisposable
    {
        private readonly string updates = Directory.CreateTempSubdirectory("fenmeto-updates-").FullName;

        public void Dispose()
        {
            Directory.Delete(updates, true);
        }

        /// <summary>Packs a few files, one of 300 KB that does not compress, and answers the start line for them.</summary>
        private string Package(string name)
        {
            string folder = Directory.CreateTempSubdirectory("fenmeto-package-").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "www", "js"));
            File.WriteAllText(Path.Combine(folder, "www", "index.html"), "<html>version 2</html>");
            File.WriteAllBytes(Path.Combine(folder, "www", "js", "big.js"), new Random(7).GetItems("abcdefghijklmnopqrstuvwxyz0123456789".ToCharArray(), 300000).Select(c => (byte)c).ToArray());
            string[] sizes = Server.Pack(folder, Path.Combine(updates, name)).Split(' ');
            Directory.Delete(folder, true);
            return "WLDirectUpdatePlugin.start [\"" + sizes[1] + "\",\"" + sizes[4] + "\",\"" + sizes[7] + "\",\"" + name + "\"]";
        }

        private static JObject Kept(string line)
        {
            return JObject.Parse(line.Substring(line.IndexOf('{'), line.LastIndexOf('}') - line.IndexOf('{') + 1));
        }

        private static string Stored(PhoneAppProcess app, string name)
        {
            return Directory.GetFiles(app.Install, name, SearchOption.AllDirectories).FirstOrDefault();
        }

        [Fact]
        public void SignedPackageIsDownloadedWithProgressAndUnpacked()
        {
            string start = Package("update.zip");
            using ServerRun server = new ServerRun("--updates", updates);
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send(start);
            List<JObject> results = app.Until("\"operation\":\"finish\"").Where(line => line.StartsWith("WLDirectUpdatePlugin1 OK")).Select(Kept).ToList();

            Assert.Equal("start", (string)results[0]["operation"]);
            List<JObject> download = results.Where(r => (string)r["status"] == "DOWNLOAD_IN_PROGRESS").ToList();
            Assert.True(download.Count >= 3);
            Assert.Equal(download.Select(r => (long)r["completedSize"]).OrderBy(size => size), download.Select(r => (long)r["completedSize"]));
            Assert.True((long)download[0]["completedSize"] < (long)results[0]["totalSize"]);
            Assert.Equal("UNZIP_IN_PROGRESS", (string)results[^2]["status"]);
            Assert.Equal("SUCCESS", (string)results[^1]["status"]);

            Assert.Equal("<html>version 2</html>", File.ReadAllText(Stored(app, "index.html")));
            Assert.Equal(300000, new FileInfo(Stored(app, "big.js")).Length);
            Assert.Null(Stored(app, "assets.zip"));
        }

        [Fact]
        public void StoppedDownloadIsCancelledAndResumedFromTheBytesOnDisk()
        {
            string start = Package("update.zip");
            using ServerRun server = new ServerRun("--updates", updates, "--pace", "60000");
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send(start);
            app.Expect("^WLDirectUpdatePlugin1 OK .*DOWNLOAD_IN_PROGRESS");
            Assert.Equal("OK {\"operation\":\"finish\",\"status\":\"FAILURE_ALREADY_IN_PROGRESS\"} keep", app.Result(start));
            app.Send("WLDirectUpdatePlugin.stop");
            // The stopped download still holds the file until it has ended.
            Assert.Equal("OK {\"operation\":\"finish\",\"status\":\"FAILURE_ALREADY_IN_PROGRESS\"} keep", app.Result(start));
            Assert.Contains("\"status\":\"CANCELLED\"", app.Expect("^WLDirectUpdatePlugin1 OK .*finish"));
            long onDisk = new FileInfo(Stored(app, "assets.zip")).Length;

            app.Send(start);
            Assert.Equal("GET /fenmeto/update.zip 206 bytes " + onDisk + "-", server.Expect("206").Substring(0, ("GET /fenmeto/update.zip 206 bytes " + onDisk + "-").Length));
            Assert.Contains("\"status\":\"SUCCESS\"", app.Expect("^WLDirectUpdatePlugin5 OK .*finish", 30));
            Assert.NotNull(Stored(app, "big.js"));
        }

        [Fact]
        public void ChangedMissingOrMistypedPackageIsRefused()
        {
            string start = Package("changed.zip");
            byte[] bytes = File.ReadAllBytes(Path.Combine(updates, "changed.zip"));
            bytes[100] ^= 1;
            File.WriteAllBytes(Path.Combine(updates, "changed.zip"), bytes);
            using ServerRun server = new ServerRun("--updates", updates);
            using PhoneAppProcess app = new PhoneAppProcess();

            app.Send(start);
            Assert.Contains("\"status\":\"FAILURE_INTEGRITY\"", app.Expect("^WLDirectUpdatePlugin1 OK .*finish"));
            app.Send(start.Replace("changed.zip", "missing.zip"));
            Assert.Contains("\"status\":\"FAILURE_NETWORK_PROBLEM\"", app.Expect("^WLDirectUpdatePlugin2 OK .*finish"));
            Assert.Equal("ERROR A direct update checksum or size is not a number.", app.Result("WLDirectUpdatePlugin.start [\"abc\",\"1\",\"1\",\"changed.zip\"]"));
        }

        [Fact]
        public void DownloadCutOffFailsAndAllowsANewStart()
        {
            string start = Package("update.zip");
            // A server of its own, so that it can be killed in the middle of the download.
            using Process server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { typeof(Server).Assembly.Location, "--updates", updates, "--pace", "60000" }, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            using PhoneAppProcess app = new PhoneAppProcess();
            app.Send(start);
            app.Expect("^WLDirectUpdatePlugin1 OK .*DOWNLOAD_IN_PROGRESS");
            server.Kill();
            Assert.Contains("\"status\":\"FAILURE_NETWORK_PROBLEM\"", app.Expect("^WLDirectUpdatePlugin1 OK .*finish"));
            Assert.Equal("OK {\"operation\":\"start\",\"totalSize\":" + start.Split('"')[3] + "} keep", app.Result(start));
        }
    }
}
