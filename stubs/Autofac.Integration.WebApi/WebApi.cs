// Stand-in for the Autofac.WebApi2 package, which is not served here: only the controller
// registration and the dependency resolver that the program calls, on the served Autofac.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using Autofac.Builder;
using Autofac.Features.Scanning;

namespace Autofac.Integration.WebApi
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] assemblies)
        {
            return builder.RegisterAssemblyTypes(assemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }
    }

    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _scope;

        public AutofacWebApiDependencyResolver(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public IDependencyScope BeginScope()
        {
            // BeginScope here returns another resolver over the nested scope, where the package
            // returns its own dependency-scope type.
            return new AutofacWebApiDependencyResolver(_scope.BeginLifetimeScope("AutofacWebRequest"));
        }

        public object GetService(Type serviceType)
        {
            return _scope.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return (IEnumerable<object>)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
        }

        public void Dispose()
        {
            _scope.Dispose();
        }
    }
}
