/*
 * Web API endpoints that accept multipart uploads, pass each file stream to FileOperator and
 * return the stored key from the inherited callback state. Each upload action first reads the
 * whole request into memory. It then walks the parts with plain form fields ahead of file parts,
 * so values such as folder are known before any file is sent. FileOperator gets NotifyHandle as
 * its callback, and CallBack is read afterwards to return the key. Other actions query media or
 * image metadata, rename stored files, log notifications and issue upload tokens. Actions that
 * take a URL accept only addresses on GlobalInit.Domain's scheme and host.
 */
using Qiniu.Http;
using Resource.Common;
using Resource.ConsoleApplication.Models;
using Resource.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net;

namespace Resource.ConsoleApplication.Controllers
{
    [Route("api/[controller]/[action]")]
    public class FileController : BaseController
    {
        /// <summary>
        /// One HttpClient is created lazily and shared by every controller instance, even though
        /// Web API builds a new controller for each request.
        /// </summary>
        private static readonly Lazy<HttpClient> _lazy = new Lazy<HttpClient>(() => new HttpClient());
        private readonly HttpClient _http;

        public FileController()
        {
            _http = _lazy.Value;
        }

        [HttpPost]
        public async Task<string> SingleFileUpload()
        {
            // 检查是否是 multipart/form-data
            if (Request.Content.IsMimeMultipartContent())
            {
                var provider = new MultipartMemoryStreamProvider();
                await Request.Content.ReadAsMultipartAsync(provider);
                string folder=string.Empty;
                string isHeadImg="0";
                foreach (var item in FieldsBeforeFiles(provider))
                {
                    // The field name serves two purposes: it identifies the folder and isHeadImg
                    // fields, and for file parts it becomes the storage key suffix. Quotes are
                    // stripped so the comparisons see the bare name.
                    var filename = item.Headers.ContentDisposition.Name.Replace("\"", "");
                    if (filename.Equals("folder", StringComparison.CurrentCultureIgnoreCase)|| filename.Equals("\"folder\"", StringComparison.CurrentCultureIgnoreCase))
                    {
                        folder = await item.ReadAsStringAsync();
                    }
                    if (filename.Equals("isHeadImg", StringComparison.CurrentCultureIgnoreCase))
                    {
                        isHeadImg = await item.ReadAsStringAsync();
                    }
                    // Only parts with a file name are uploaded. The key is folder plus field name,
                    // so folder "img/" and field "file" give "img/file", and the client's file
                    // name supplies only the extension.
                    if (!string.IsNullOrEmpty(item.Headers.ContentDisposition.FileName))
                    {
                        string clientFileName = item.Headers.ContentDisposition.FileName.Replace("\"", "");
                        var fileExtension = Path.GetExtension(clientFileName).TrimStart('.');
                        using (var file = await item.ReadAsStreamAsync())
                        {
                            // isHeadImg is converted to Int16 and then to bool. "0" gives false,
                            // "1" or any other nonzero number gives true, and non-numeric text
                            // throws a FormatException.
                            await Task.Run(() => FileOperator.UploadFileStream(file, folder + filename, fileExtension, NotifyHandle, false, "vsample/jpg/ss/1/t/1/s/400x400", "http://files.example/api/File/NotifyUrlResult", Convert.ToBoolean(Convert.ToInt16(isHeadImg)), "0"));
                        }
                    }
                }
                //返回
                var model = CallBack();
                // The returned key is whatever the last NotifyHandle call stored, so with several
                // file parts only the last file's key comes back.
                return model;
            }
            else
            {
                // A request that is not multipart gets an empty string rather than an error
                // status.
                return string.Empty;
            }
        }

        [HttpPost]
        public async Task<string> MultiFileUpload()
        {
            if (Request.Content.IsMimeMultipartContent())
            {
                var provider = new MultipartMemoryStreamProvider();
                var uploads = await Request.Content.ReadAsMultipartAsync(provider);
                string folder = string.Empty;
                var keys = new List<string>();
                foreach (var item in FieldsBeforeFiles(provider))
                {
                    var filenameStr= item.Headers.ContentDisposition.Name.Replace("\"", "");
                    if (filenameStr.Equals("folder", StringComparison.CurrentCultureIgnoreCase) || filenameStr.Equals("\"folder\"", StringComparison.CurrentCultureIgnoreCase))
                    {
                        folder = await item.ReadAsStringAsync();
                    }
                    if (!string.IsNullOrEmpty(item.Headers.ContentDisposition.FileName))
                    {
                        string clientFileName = item.Headers.ContentDisposition.FileName.Replace("\"", "");
                        var fileExtension = Path.GetExtension(clientFileName).TrimStart('.');
                        using (var file = await item.ReadAsStreamAsync())
                        {
                            await Task.Run(() => FileOperator.UploadFileStream(file, folder+filenameStr, fileExtension, NotifyHandle, false, "vsample/jpg/ss/1/t/1/s/400x400", "http://files.example/api/File/NotifyUrlResult", false, "0"));
                        }
                        // Reading CallBack right after each upload collects one key per file. A
                        // failed upload contributes null, which string.Join writes as an empty
                        // item, so keys a, null, b become "a,,b".
                        keys.Add(CallBack());
                    }
                }
                var model = string.Join(",", keys);
                return model;
            }
            else
            {
                return string.Empty;
            }
        }

        [HttpPost]
        public async Task<string> MediaFileUpload()
        {
            // 检查是否是 multipart/form-data
            if (Request.Content.IsMimeMultipartContent())
            {
                var provider = new MultipartMemoryStreamProvider();
                await Request.Content.ReadAsMultipartAsync(provider);
                Dictionary<string, string> list = new Dictionary<string, string>();
                string folder = string.Empty;
                string rotate=string.Empty;
                foreach (var item in FieldsBeforeFiles(provider))
                {
                    var name = item.Headers.ContentDisposition.Name.Replace("\"", "");
                    if (name.Equals("folder", StringComparison.CurrentCultureIgnoreCase)|| name.Equals("\"folder\"", StringComparison.CurrentCultureIgnoreCase))
                    {
                        folder = await item.ReadAsStringAsync();
                    }
                    if (name.Equals("avFilenameRotation", StringComparison.CurrentCultureIgnoreCase))
                    {
                        rotate = await item.ReadAsStringAsync();
                    }
                    if (!string.IsNullOrEmpty(item.Headers.ContentDisposition.FileName))
                    {
                        string clientFileName = item.Headers.ContentDisposition.FileName.Replace("\"", "");
                        var fileExtension = Path.GetExtension(clientFileName).TrimStart('.');
                        // Unlike the single-file action, the key here is folder plus the client
                        // file name without its extension, so "clip.mp4" gives "clip".
                        var fileName = Path.ChangeExtension(clientFileName, null);
                        using (var file = await item.ReadAsStreamAsync())
                        {
                            // The true flag and the avFilenameRotation value are passed on to
                            // FileOperator. rotate stays empty when that field is absent.
                            await Task.Run(() => FileOperator.UploadFileStream(file, folder + fileName, fileExtension, NotifyHandle, true, "vsample/jpg/ss/1/t/1/s/400x400", "http://files.example/api/File/NotifyUrlResult", false, rotate));
                        }
                    }
                }
                // As in SingleFileUpload, only the last file's key is returned.
                var model = CallBack();
                return model;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 安装包的上传
        /// </summary>
        [HttpPost]
        public async Task<string> InstallPackageUpload()
        {
            if (Request.Content.IsMimeMultipartContent())
            {
                var provider = new MultipartMemoryStreamProvider();
                await Request.Content.ReadAsMultipartAsync(provider);
                string folder = string.Empty;
                string version = string.Empty;
                foreach (var item in FieldsBeforeFiles(provider))
                {
                    // The name is not unquoted here, which is why both the bare and quoted forms
                    // are compared.
                    string filename = item.Headers.ContentDisposition.Name;
                    if (filename.Equals("folder", StringComparison.CurrentCultureIgnoreCase)|| filename.Equals("\"folder\"", StringComparison.CurrentCultureIgnoreCase))
                    {
                        folder = await item.ReadAsStringAsync();
                    }
                    if (filename.Equals("version", StringComparison.CurrentCultureIgnoreCase)|| filename.Equals("\"version\"", StringComparison.CurrentCultureIgnoreCase))
                    {
                        version = await item.ReadAsStringAsync();
                    }
                    if (!string.IsNullOrEmpty(item.Headers.ContentDisposition.FileName))
                    {
                        string clientFileName = item.Headers.ContentDisposition.FileName.Replace("\"", "");
                        var fileExtension = Path.GetExtension(clientFileName).TrimStart('.');
                        var fileName = Path.ChangeExtension(clientFileName, null);
                        using (var file = await item.ReadAsStreamAsync())
                        {
                            // Packages go through PackageFileStream, which receives only the
                            // stream, key, extension, callback and notify address.
                            await Task.Run(() => FileOperator.PackageFileStream(file, folder + fileName, fileExtension, NotifyHandle, "http://packages.example/api/File/NotifyUrlResult"));
                        }
                    }
                }
                var model = CallBack();
                return model;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// 获取媒体文件的长度和时间
        /// </summary>
        [HttpGet]
        public async Task<object> GetMediaDuration([FromUri]string url)
        {
            // Only URLs on the storage domain are fetched. Anything else is rejected with status
            // 400.
            if (!IsStorageUrl(url))
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            // Appending ?avinfo fetches media metadata JSON for the stored file. A non-success
            // status throws from EnsureSuccessStatusCode.
            var response =  _http.GetAsync($"{url}?avinfo").Result;
            response.EnsureSuccessStatusCode();
            var str = response.Content.ReadAsStringAsync().Result;
            var mi = JsonConvert.DeserializeObject<MediaInfo>(str);
            // Duration is floored to whole units, so 12.7 becomes 12. Width and height come from
            // the first stream entry.
            var dur = Math.Floor(mi.Format.duration);
            var metadata = new
            {
                width = mi.Streams.FirstOrDefault().width,
                height = mi.Streams.FirstOrDefault().height,
                duration = dur
            };
            return metadata;
        }
        /// <summary>
        /// 获取图片的宽和高
        /// </summary>
        [HttpGet]
        public async Task<object> GetImgInfo([FromUri]string url)
        {
            if (!IsStorageUrl(url))
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
            // Appending ?imageInfo fetches image metadata JSON. The anonymous template only fixes
            // the shape to deserialize into, and only width and height are returned.
            var response =  _http.GetAsync($"{url}?imageInfo").Result;
            response.EnsureSuccessStatusCode();
            var str = response.Content.ReadAsStringAsync().Result;
            var mi = JsonConvert.DeserializeAnonymousType(str, new { Width = "", width = 0, height = 0 });
            var metadata = new
            {
                width = mi.width,
                height = mi.height
            };
            return metadata;
        }
        /// <summary>
        /// 重命名
        /// </summary>
        [HttpGet]
        public async Task<string> FileReName([FromUri]string originp, [FromUri]string newp)
        {
            // The rename runs only when FileExists confirms the original URL. The domain prefix is
            // stripped to get the stored key, and on success the new public URL is
            // GlobalInit.Domain + newp. Every other outcome gives null.
            var exists = await FileExists(originp);
            if (exists)
            {
                var result = await Common.FileOperator.FileRename(originp.Replace(GlobalInit.Domain, ""), newp);
                if (result == true)
                {
                    return GlobalInit.Domain + newp;
                }
                return null;
            }
            return null; 
        }

        protected override string CallBack()
        {
            return base.CallBack();
        }

        private static IEnumerable<HttpContent> FieldsBeforeFiles(MultipartMemoryStreamProvider provider)
        {
            // OrderBy on a bool puts false first, so parts without a file name come before file
            // parts. The sort is stable, so each group keeps its posted order.
            return provider.Contents.OrderBy(c => !string.IsNullOrEmpty(c.Headers.ContentDisposition.FileName));
        }

        private static bool IsStorageUrl(string url)
        {
            Uri target, domain;
            // Both strings must be absolute URIs with the same scheme, host and port, compared
            // case-insensitively. The path is ignored, so any file under the domain passes, while
            // the same host over another scheme fails.
            return Uri.TryCreate(url, UriKind.Absolute, out target)
                && Uri.TryCreate(GlobalInit.Domain, UriKind.Absolute, out domain)
                && Uri.Compare(target, domain, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private async Task<bool> FileExists(string url)
        {
            if (!IsStorageUrl(url))
            {
                return false;
            }
            try
            {
                // A non-success status throws and is caught as not found. A successful response
                // whose body contains "Document not found" also counts as missing.
                HttpResponseMessage response = await _http.GetAsync(url);
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync();
                if (content.Contains("Document not found"))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// This action's name matches the notify path given to the upload calls. It writes the
        /// posted body to the console as JSON, ignores serialization errors and returns the body
        /// wrapped in a success message.
        /// </summary>
        public async Task<object> NotifyUrlResult([FromBody]object result)
        {
            try
            {
                if (result!=null)
                {
                    try
                    {
                        var jsonStr= JsonConvert.SerializeObject(result);
                        Console.WriteLine("Current Result = {0}", jsonStr);
                    }
                    catch(Exception ex) { }

                }
                return DefaultCommandMessage.Success(result);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// get upload token
        /// </summary>
        [HttpPost]
        public async Task<string> GetUptoken([FromBody]UploadTypeVM model)
        {
            string token = null;
            try
            {
                // The extension is the text after the last dot, so "a.b.JPG" gives extension "JPG"
                // and name "a.b". A name without a dot, or with an extension outside the
                // case-insensitive list, yields a null token.
                if (model.FileName.IndexOf(".") >= 0)
                {
                    string[] fileStr = model.FileName.Split(new char[] { '.' });
                    if (fileStr.Length >= 2)
                    {
                        string extensionStr = fileStr[fileStr.Length - 1];
                        string fileNameStr = Path.ChangeExtension(model.FileName, null);
                        if (new[] { "jpeg", "jpg", "png", "gif", "bmp", "mp4" }.Contains(extensionStr, StringComparer.OrdinalIgnoreCase))
                        {
                            token = FileOperator.GetUploadToken(fileNameStr, extensionStr, model.isHeadImg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return token;
        }

    }
}
