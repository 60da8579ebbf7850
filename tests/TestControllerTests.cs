/*
 * Checks that Program.Start puts the Autofac resolver and the conventional api routes in place,
 * using TestController's fixed answers and FileController's registration.
 */
using System.Net;
using System.Net.Http;
using Resource.ConsoleApplication.Controllers;
using Xunit;

namespace Resource.Tests
{
    [Collection("Service")]
    public class TestControllerTests
    {
        private readonly Service _service;

        public TestControllerTests(Service service)
        {
            _service = service;
        }

        [Fact]
        public void StartServesControllersMadeByTheContainerOnConventionRoutes()
        {
            // Resolving FileController through a request scope shows the container can build
            // controllers.
            Assert.IsType<FileController>(_service.Server.Configuration.DependencyResolver.BeginScope().GetService(typeof(FileController)));
            Assert.Equal("[\"value1\",\"value22\"]", _service.Send(HttpMethod.Get, "api/Test/Get"));
            Assert.Equal("\"value\"", _service.Send(HttpMethod.Get, "api/Test/Get/5"));
            foreach (var call in new[] { "POST api/Test/Post", "PUT api/Test/Put/5", "DELETE api/Test/Delete/5" })
            {
                var parts = call.Split(' ');
                var request = new HttpRequestMessage(new HttpMethod(parts[0]), parts[1]) { Content = new StringContent("\"x\"", null, "application/json") };
                // Post, Put and Delete answer 204 No Content, as Web API does for actions that
                // return nothing.
                Assert.Equal(HttpStatusCode.NoContent, _service.Http.SendAsync(request).Result.StatusCode);
            }
        }
    }
}
