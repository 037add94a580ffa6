using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FluentValidation;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Config;
using System;

namespace TlsProxyHost;

public static class DependencyInjection
{
    public static IWindsorContainer AddServices(this IWindsorContainer container)
    {
        container.Register(Component.For<IValidator<TlsProxyConfiguration>>().ImplementedBy<TlsProxyConfigurationValidator>().LifestyleTransient());
        if (OperatingSystem.IsWindows())
        {
            // The service control is registered under a name so the Windows verb handler can
            // resolve exactly this instance.
            container.Register(Component.For<ServiceControl>().Named("RebexTlsProxy").UsingFactoryMethod<ServiceControl>(() => new ServiceControl(ServiceInfo.Default)));
        }
        return container;
    }

    public static IWindsorContainer AddConsoleApp(this IWindsorContainer container)
    {
        container.Register(Component.For<ConsoleAppVerbHandler>(),
            Component.For<GenerateCertVerbHandler>(), Component.For<ServiceVerbHandler>(), Component.For<CertInfoVerbHandler>(),
            Component.For<ConfigurationState>().UsingFactoryMethod<ConfigurationState>(() => new ConfigurationState(ConfigurationLoader.Load(ConfigurationPaths.Default, false))),
            Component.For<TlsProxyConfiguration>().UsingFactoryMethod(() => ConfigurationLoader.Load(ConfigurationPaths.Default, true)).OnlyNewServices().LifestyleSingleton(),
            Component.For<IServiceRunner>().ImplementedBy<ServiceRunner>().OnlyNewServices());
        // The Windows handler depends on the named ServiceControl registered by AddServices, so it
        // is registered under the same platform check and AddServices must run first.
        if (OperatingSystem.IsWindows())
        {
            container.Register(Component.For<WindowsServiceVerbHandler>().UsingFactoryMethod<WindowsServiceVerbHandler>(kernel => new WindowsServiceVerbHandler(KernelHelper.ResolveNamed<ServiceControl>(kernel, "RebexTlsProxy"), KernelHelper.Resolve<ConsoleAppVerbHandler>(kernel))));
        }
        return container;
    }

    public static WindsorContainer CreateContainer()
    {
        // The order matters: AddServices registers the named ServiceControl that AddConsoleApp's
        // Windows handler resolves.
        return (WindsorContainer)new WindsorContainer().AddServices().AddConsoleApp();
    }
}
