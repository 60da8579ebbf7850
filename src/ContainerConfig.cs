/*
 * Extension method that registers every Web API controller in this assembly with an Autofac
 * container builder.
 */
using Autofac;
using Autofac.Integration.WebApi;

namespace Resource.ConsoleApplication
{
    public static class ContainerConfig
    {
        public static void RegisterType(this ContainerBuilder builder)
        {
            builder.RegisterApiControllers(typeof(ContainerConfig).Assembly);
        }
    }
}
