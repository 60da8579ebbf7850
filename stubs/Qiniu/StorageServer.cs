// Stand-in for the cloud storage service: serves one bucket from a folder (upload, download,
// imageInfo, avinfo, move). A plain stand-in: it makes no callbacks and no persistent processing.
// Usage: Qiniu.exe <address> <folder> <accessKey> <secretKey>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Qiniu.Storage;
using TagLib;
using File = System.IO.File;

namespace Qiniu
{
    public class StorageServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly Auth _auth;

        public StorageServer(string folder, Auth auth)
        {
            _folder = folder;
            _auth = auth;
        }

        public static void Main(string[] args)
        {
            new StorageServer(args[1], new Auth(args[2], args[3])).Start(args[0]);
            Console.WriteLine("Storage stand-in serving {0} on {1}", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string address)
        {
            _listener.Prefixes.Add(address);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring(1));
            var file = FilePath(path);
            var status = 200;
            object answer;
            try
            {
                if (request.HttpMethod == "POST")
                {
                    answer = path.StartsWith("move/") ? Move(path, request.Headers["Authorization"], out status) : Upload(request, out status);
                }
                else if (!File.Exists(file))
                {
                    status = 404;
                    answer = new { error = "Document not found" };
                }
                else if (request.Url.Query.Length == 0)
                {
                    Write(context.Response, 200, "application/octet-stream", File.ReadAllBytes(file));
                    return;
                }
                else
                {
                    answer = Info(file, request.Url.Query == "?avinfo");
                }
            }
            catch (Exception e)
            {
                status = 400;
                answer = new { error = e.Message };
            }
            Write(context.Response, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
        }

        private object Upload(HttpListenerRequest request, out int status)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            var parts = content.ReadAsMultipartAsync().Result.Contents
                .ToDictionary(p => p.Headers.ContentDisposition.Name.Trim('"'), p => p.ReadAsByteArrayAsync().Result);
            var token = Encoding.UTF8.GetString(parts["token"]).Split(':');
            var key = Encoding.UTF8.GetString(parts["key"]);
            status = 401;
            if (token.Length != 3 || _auth.Sign(token[2]) != token[0] + ":" + token[1])
            {
                return new { error = "bad token" };
            }
            var policy = JsonConvert.DeserializeObject<PutPolicy>(Encoding.UTF8.GetString(Auth.Decode(token[2])));
            var scope = policy.Scope.Split(new[] { ':' }, 2);
            if (policy.Deadline < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || (scope.Length == 2 && scope[1] != key))
            {
                return new { error = "token out of date or scope" };
            }
            var file = FilePath(key);
            // Hash here is plain SHA-1 in URL-safe Base64, while the service's etag puts a marker
            // byte before the digest.
            var hash = Hash(parts["file"]);
            if (scope.Length == 1 && File.Exists(file) && Hash(File.ReadAllBytes(file)) != hash)
            {
                status = 614;
                return new { error = "file exists" };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, parts["file"]);
            status = 200;
            return new { key, hash };
        }

        private object Move(string path, string authorization, out int status)
        {
            var keys = path.Split('/').Skip(1).Select(k => FilePath(Encoding.UTF8.GetString(Auth.Decode(k)))).ToArray();
            status = authorization != _auth.Sign(path) ? 401 : !File.Exists(keys[0]) ? 612 : File.Exists(keys[1]) ? 614 : 200;
            if (status != 200)
            {
                return new { error = "move refused" };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(keys[1]));
            File.Move(keys[0], keys[1]);
            return new { };
        }

        private static object Info(string file, bool media)
        {
            using (var tagged = TagLib.File.Create(file))
            {
                var properties = tagged.Properties;
                if (!media)
                {
                    // imageInfo here answers format, width, height and size only; the service also
                    // gives the colour model.
                    return new { format = Path.GetExtension(file).TrimStart('.'), width = properties.PhotoWidth, height = properties.PhotoHeight, size = new FileInfo(file).Length };
                }
                // Each avinfo stream here has only width and height, video first, far fewer fields
                // than the service's answer.
                var streams = properties.Codecs.Where(c => c != null).OrderBy(c => c is IVideoCodec ? 0 : 1)
                    .Select(c => new { width = (c as IVideoCodec)?.VideoWidth ?? 0, height = (c as IVideoCodec)?.VideoHeight ?? 0 });
                return new { streams, format = new { duration = properties.Duration.TotalSeconds.ToString(CultureInfo.InvariantCulture) } };
            }
        }

        private string FilePath(string key)
        {
            return Path.Combine(_folder, key);
        }

        private static string Hash(byte[] data)
        {
            using (var sha1 = SHA1.Create())
            {
                return Auth.Encode(sha1.ComputeHash(data));
            }
        }

        private static void Write(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
