/*
 * Issues image verification codes and checks each one at most once. GetVarifyCode creates a code,
 * stores its text in a static dictionary under a per-client key, and returns the image with that
 * key in a varifycode cookie. CheckCode reads the same cookie back and compares the submitted
 * code. The dictionary is shared by all requests, and entries leave it only on a successful check.
 */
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
                //每个客户端一个键，由 cookie 带回
                var key = ClientKey() ?? Guid.NewGuid().ToString("N");
                //把验证码保存在字典中
                if (_cache.ContainsKey(key))
                {
                    // A returning client keeps its cookie key, so its previous code is replaced. A
                    // new client gets a 32-character hex GUID key.
                    _cache[key] = vchelper.Text;
                }
                else
                {
                    _cache.TryAdd(key, vchelper.Text);
                }

                MemoryStream ms = vchelper.Create();
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(ms.ToArray())
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");
                // The cookie carries the key with path "/", so the request to CheckCode sends it
                // back.
                result.Headers.AddCookies(new[] { new CookieHeaderValue("varifycode", key) { Path = "/" } });
                return result;
            }

            catch (Exception ex)
            {
                
                // Any failure while building the code or image yields a null response.
                return null;
            }
        }

        [HttpGet]
        public bool CheckCode(string code)
        {
            // The comparison is exact and case-sensitive after trimming the input. Because of the
            // &&, the entry is removed only on a match, so a wrong guess leaves the code in place.
            var key = ClientKey();
            if (key != null && _cache.ContainsKey(key))
            {
                //验证码只能用一次
                return _cache[key] == code?.Trim() && _cache.TryRemove(key, out _);
            }
            return false;
        }

        private string ClientKey()
        {
            // Returns the first varifycode cookie value, or null when the request has none.
            return Request.Headers.GetCookies("varifycode").Select(c => c["varifycode"].Value).FirstOrDefault();
        }



    }
}
