using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using Resource.Common;

namespace Resource.ConsoleApplication.Controllers
{
    [Route("[controller]/[action]")]
    public class HelperController : BaseController
    {
        
        private static readonly ConcurrentDictionary<string, string> _cache =
           new ConcurrentDictionary<string, string>();


        [HttpGet]
        public HttpResponseMessage GetVarifyCode()
        {
            try
            {
                VarifyCodeHelper vchelper = new VarifyCodeHelper(4);
                //清空字典里的数据
                _cache.Clear();
                //把验证码保存在字典中
                if (_cache.ContainsKey("varifycode"))
                {
                    _cache["varifycode"] = vchelper.Text;
                }
                else
                {
                    _cache.TryAdd("varifycode", vchelper.Text);
                }

                MemoryStream ms = vchelper.Create();
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(ms.ToArray())
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");
                return result;
            }

            catch (Exception ex)
            {
                
                return null;
            }
        }

        [HttpGet]
        public bool CheckCode(string code)
        {

            if (_cache.ContainsKey("varifycode"))
            {
                return _cache["varifycode"].ToString() == (code?.Trim());
            }
            return false;
        }



    }
}
