/*
 * Self-hosts the Web API at the configured Address, with Autofac resolving the controllers, and
 * keeps the process alive. Start wires the routes and the container into one configuration, then
 * opens a server on it, trying again with a new server when the open fails with a
 * NullReferenceException.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Web.Http;
using System.Web.Http.SelfHost;
using Autofac;
using Autofac.Integration.WebApi;

namespace Resource.ConsoleApplication
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start();
            Console.WriteLine("Listening on {0}", ConfigurationManager.AppSettings["Address"]);
            // Start returns once the server is open; sleeping forever keeps the console process
            // and its listener running.
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpSelfHostServer Start()
        {
            var config = new HttpSelfHostConfiguration(ConfigurationManager.AppSettings["Address"]);
            // Under Mono each waiting receive of the self-host delays the answers: keep them few.
            config.MaxConcurrentRequests = 4;
            // A path such as api/File/GetUptoken selects controller File and action GetUptoken;
            // the trailing id may be left out.
            config.Routes.MapHttpRoute("Api", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
            // Serves actions without the api prefix, such as Helper/GetVarifyCode.
            config.Routes.MapHttpRoute("Helper", "{controller}/{action}");
            var builder = new ContainerBuilder();
            builder.RegisterType();
            // Each request's BeginScope opens a nested lifetime scope of this container for its
            // controller.
            config.DependencyResolver = new AutofacWebApiDependencyResolver(builder.Build());
            while (true)
            {
                // Each attempt builds a new server, since a failed one is closed before the next
                // try; failures other than a wrapped NullReferenceException leave Start.
                var server = new HttpSelfHostServer(config);
                try
                {
                    server.OpenAsync().Wait();
                    return server;
                }
                catch (AggregateException e) when (e.InnerException is NullReferenceException)
                {
                    // Mono's listener may lose its first accept to a race; open anew.
                    server.CloseAsync().Wait();
                }
            }
        }
    }
}
