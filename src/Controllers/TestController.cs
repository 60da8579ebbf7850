/*
 * Sample controller with fixed responses: Get returns two constant strings, Get by id returns
 * "value", and Post, Put and Delete accept input but do nothing with it.
 */
using System.Web.Http;
using System.Net.Http;

namespace Resource.ConsoleApplication.Controllers
{
    [Route("api/[controller]/[action]")]
    public class TestController : BaseController
    {
        public System.Collections.Generic.IEnumerable<string> Get()
        {
            return new string[] { "value1", "value22" };
        }

        public string Get(int id)
        {
            return "value";
        }

        public void Post([FromBody]string value)
        {
        }

        public void Put(int id, [FromBody]string value)
        {
        }

        public void Delete(int id)
        {
        }
    }
}
