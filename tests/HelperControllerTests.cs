/*
 * Checks the helper controller's verification-code picture and its one-time check, and the notify
 * callback, over HTTP through the running service. The code test reads the controller's private
 * static _cache by reflection to learn the code stored for the client's cookie.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Resource.ConsoleApplication.Controllers;
using Xunit;

namespace Resource.Tests
{
    [Collection("Service")]
    public class HelperControllerTests
    {
        private readonly Service _service;

        public HelperControllerTests(Service service)
        {
            _service = service;
        }

        [Fact]
        public void VarifyCodeIsAJpegAndEachClientsCodeChecksOnce()
        {
            var response = _service.Http.GetAsync("Helper/GetVarifyCode").Result;
            // The action labels the JPEG as image/jpg; 0xFF 0xD8 is the JPEG start-of-image
            // marker.
            Assert.Equal("image/jpg", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, response.Content.ReadAsByteArrayAsync().Result.Take(2));
            var cache = (ConcurrentDictionary<string, string>)typeof(HelperController).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Set-Cookie is name=value;...: splitting on '=' and ';' puts the value, the cache
            // key, at index 1.
            var code = cache[response.Headers.GetValues("Set-Cookie").First().Split('=', ';')[1]];
            // A fresh client without the cookie gets its own code; the checks below show it leaves
            // the first client's entry alone.
            new HttpClient { BaseAddress = _service.Http.BaseAddress }.GetAsync("Helper/GetVarifyCode").Wait();
            Assert.Equal(4, code.Length);
            // A partial or empty code fails and the right one passes, but only once: repeating it
            // answers false.
            Assert.Equal("false", _service.Send(HttpMethod.Get, "Helper/CheckCode?code=" + code.Substring(1)));
            Assert.Equal("false", _service.Send(HttpMethod.Get, "Helper/CheckCode?code="));
            Assert.Equal("true", _service.Send(HttpMethod.Get, "Helper/CheckCode?code=" + code));
            Assert.Equal("false", _service.Send(HttpMethod.Get, "Helper/CheckCode?code=" + code));
        }

        [Fact]
        public void NotifyUrlResultPrintsTheBodyAndAnswersSuccessWithIt()
        {
            var console = new StringWriter();
            // Console output is redirected so the line the action prints can be captured.
            Console.SetOut(console);
            var body = "{\"key\":\"a.png\"}";
            Assert.Equal("{\"IsSuccess\":true,\"Data\":" + body + "}", _service.Send(HttpMethod.Post, "api/File/NotifyUrlResult", new StringContent(body, Encoding.UTF8, "application/json")));
            Assert.Contains("Current Result = " + body, console.ToString());
        }
    }
}
