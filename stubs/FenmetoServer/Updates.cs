// Part of the Fenmeto server stand-in: direct update packages. It serves the files of the folder
// given with --updates, honouring "Range: bytes=N-", at --pace bytes a second when given. Pack makes
// a package as the client checks it: a zip whose last 512 bytes, its comment, hold the Base64
// RSA SHA-256 signature, padded with spaces, of the file as it is with that comment all spaces.
// The signing key is the stand-in's own (update-signing-key.pem); its public key stands in
// src/wlclient.properties as wlSecureDirectUpdatePublicKey.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace FenmetoServer
{
    public sealed partial class Server
    {
        private const int CommentLength = 512;

        /// <summary>The file of the updates folder at this path, or null.</summary>
        private string UpdateFile(string path)
        {
            if (options.Updates == null || !path.StartsWith(Context + "/"))
            {
                return null;
            }
            string folder = Path.GetFullPath(options.Updates);
            string file = Path.GetFullPath(Path.Combine(folder, path.Substring(Context.Length + 1)));
            return file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file) ? file : null;
        }

        private async Task ServeUpdate(HttpContext context, string file)
        {
            byte[] bytes = await File.ReadAllBytesAsync(file);
            HttpResponse response = context.Response;
            long from = 0;
            string range = context.Request.Headers.Range.ToString();
            if (range.StartsWith("bytes=") && range.EndsWith("-") && long.TryParse(range.AsSpan(6, range.Length - 7), out long start) && start < bytes.Length)
            {
                from = start;
                response.StatusCode = 206;
                response.Headers.ContentRange = "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length;
            }
            response.ContentType = "application/zip";
            response.ContentLength = bytes.Length - from;
            Print(context.Request.Method + " " + context.Request.Path + " " + response.StatusCode + " bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);

            int chunk = options.Pace > 0 ? Math.Max(1, options.Pace / 10) : bytes.Length;
            try
            {
                for (long at = from; at < bytes.Length; at += chunk)
                {
                    await response.Body.WriteAsync(bytes.AsMemory((int)at, (int)Math.Min(chunk, bytes.Length - at)), context.RequestAborted);
                    await response.Body.FlushAsync(context.RequestAborted);
                    if (options.Pace > 0)
                    {
                        await Task.Delay(100, context.RequestAborted);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Print(context.Request.Method + " " + context.Request.Path + " stopped by the client");
            }
        }

        /// <summary>Packs the folder's files into a signed package and tells what the client's start takes.</summary>
        public static string Pack(string folder, string zip)
        {
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            using (FileStream output = File.Create(zip))
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'));
                }
                archive.Comment = new string(' ', CommentLength);
            }
            byte[] bytes = File.ReadAllBytes(zip);
            using (RSA key = RSA.Create())
            {
                key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing-key.pem")));
                string signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Encoding.ASCII.GetBytes(signature.PadRight(CommentLength)).CopyTo(bytes, bytes.Length - CommentLength);
            }
            File.WriteAllBytes(zip, bytes);
            long checksum = BitConverter.ToInt64(SHA256.HashData(bytes)) & long.MaxValue;
            return "checksum " + checksum + " packed size " + bytes.Length + " unpacked size " + files.Sum(f => new FileInfo(f).Length);
        }
    }
}
