/*
 * Records the outcome of a storage upload callback so derived controllers can read it after an
 * upload. NotifyHandle is passed to upload calls as their callback. It stores the file key in
 * FileResult, or null on failure, and for one callback-failure status it also builds VideoAvatar
 * from the response hash. CallBack then returns that stored key, so it reflects only the most
 * recent NotifyHandle call on the same controller instance.
 */
using Qiniu.Http;
using Qiniu.Storage;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resource.Common;

namespace Resource.ConsoleApplication.Controllers
{
    public class BaseController:ApiController
    {
        public event FileUploadResult EventResult;
        private string FileResult { get; set; }
        protected string VideoAvatar { get; private set; }



        public void NotifyHandle(string filekey, ResponseInfo respInfo, string response)
        {
            if (!respInfo.isOk())
            {
                // Status 579 with this message means the file was stored but the callback failed.
                // In that case the key and hash are read from a JSON string nested inside the
                // response's error field.
                if (respInfo.StatusCode==579&& respInfo.Error== "upload success but callbak failed")
                {
                    if (!respInfo.isNetworkBroken() || !respInfo.isServerError())
                    {
                        var json = JsonConvert.DeserializeObject(response) as JObject;
                        var error = (string)json["error"];
                        var eresource = JsonConvert.DeserializeObject(error) as JObject;
                        FileResult = (string)eresource["key"];
                        // VideoAvatar is the configured domain plus a fixed path segment and the
                        // stored hash. It is set only on this branch.
                        VideoAvatar = GlobalInit.Domain+ "Rg814fInf90ZylXR5Izi2krJtG4=/"+ (string)eresource["hash"];
                    }
                    else
                    {
                        FileResult = null;
                    }
                }
                else
                {
                    FileResult = null;
                }

               
            }
            else
            {
                // On success the response body itself is the JSON that carries the key.
                var result = JsonConvert.DeserializeObject(response) as JObject;
                FileResult = result["key"].ToString();
            }
        }

        private string CallBackResult()
        {
            return FileResult;
        }

        protected virtual string CallBack()
        {
            return CallBackResult();
        }
    }
}
