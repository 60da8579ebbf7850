// Stand-in for the storage SDK, which is not served here: only the members that the program calls,
// talking HTTP to the storage service (in practice the stand-in in StorageServer.cs).
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qiniu.Http;

namespace Qiniu.Http
{
    public class ResponseInfo
    {
        public const int NetworkError = -1;

        public int StatusCode { get; set; }

        public string Error { get; set; }

        public bool isOk()
        {
            return StatusCode == 200 && Error == null;
        }

        public bool isNetworkBroken()
        {
            return StatusCode == NetworkError;
        }

        public bool isServerError()
        {
            return StatusCode >= 500 && StatusCode < 600;
        }
    }
}

namespace Qiniu.Storage
{
    public delegate void CompletionHandler(string key, ResponseInfo respInfo, string response);

    public class PutPolicy
    {
        public string Scope { get; set; }

        public long Deadline { get; set; }

        public string NotifyUrl { get; set; }

        public string PersistentOps { get; set; }
    }

    public class Auth
    {
        private readonly string _accessKey;
        private readonly byte[] _secretKey;

        public Auth(string accessKey, string secretKey)
        {
            _accessKey = accessKey;
            _secretKey = Encoding.UTF8.GetBytes(secretKey);
        }

        public string Sign(string data)
        {
            using (var hmac = new HMACSHA1(_secretKey))
            {
                return _accessKey + ":" + Encode(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        public string CreateUploadToken(PutPolicy policy)
        {
            // The policy is serialized with its C# property names, Scope and Deadline, while the
            // service's policy fields are lower-case.
            var encoded = Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(policy)));
            return Sign(encoded) + ":" + encoded;
        }

        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string text)
        {
            return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/'));
        }
    }

    public class StorageClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _host;

        public StorageClient(string host)
        {
            _host = host;
        }

        public void UploadStream(Stream stream, string key, string token, CompletionHandler handler)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(token), "token");
            form.Add(new StringContent(key), "key");
            form.Add(new StreamContent(stream), "file", key);
            string body;
            var info = Send(new HttpRequestMessage(HttpMethod.Post, _host) { Content = form }, out body);
            handler(key, info, body);
        }

        public ResponseInfo Move(Auth auth, string oldKey, string newKey)
        {
            // The move path here carries bare keys and the header holds only the signed path,
            // whereas the service takes encoded bucket:key entries and a QBox token signed over
            // the path and a newline.
            var path = "move/" + Auth.Encode(Encoding.UTF8.GetBytes(oldKey)) + "/" + Auth.Encode(Encoding.UTF8.GetBytes(newKey));
            var request = new HttpRequestMessage(HttpMethod.Post, _host + path);
            request.Headers.TryAddWithoutValidation("Authorization", auth.Sign(path));
            string body;
            return Send(request, out body);
        }

        private static ResponseInfo Send(HttpRequestMessage request, out string body)
        {
            try
            {
                var response = Http.SendAsync(request).Result;
                body = response.Content.ReadAsStringAsync().Result;
                var info = new ResponseInfo { StatusCode = (int)response.StatusCode };
                if (!response.IsSuccessStatusCode)
                {
                    info.Error = (string)JObject.Parse(body)["error"];
                }
                return info;
            }
            catch (AggregateException e) when (e.InnerException is HttpRequestException)
            {
                body = null;
                return new ResponseInfo { StatusCode = ResponseInfo.NetworkError, Error = e.InnerException.Message };
            }
        }
    }
}
