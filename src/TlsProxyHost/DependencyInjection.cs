using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FluentValidation;
using Rebex.TlsProxy;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Service.Services;
using System;

namespace TlsProxyHost;

public static class DependencyInjection
{
    public static IWindsorContainer AddServices(this IWindsorContainer container)
    {
        container.Register(Component.For<IValidator<TlsProxyConfiguration>>().ImplementedBy<TlsProxyConfigurationValidator>().LifestyleTransient());
        if (OperatingSystem.IsWindows())
        {
            // The service installer is registered under a name so the Windows verb handler can
            // resolve exactly this instance.
            container.Register(Component.For<WindowsServiceInstaller>().Named("RebexTlsProxy").UsingFactoryMethod<WindowsServiceInstaller>(() => new WindowsServiceInstaller(WindowsServices.GeneratedServiceDefinition)));
        }
        return container;
    }

    public static IWindsorContainer AddConsoleApp(this IWindsorContainer container)
    {
        container.Register(Component.For<ConsoleAppVerbHandler>(),
            Component.For<GenerateCertVerbHandler>(), Component.For<CertInfoVerbHandler>(),
            Component.For<ConfigurationState>().UsingFactoryMethod<ConfigurationState>(() => new ConfigurationState(TlsProxyConfigurationFile.Load(ProgramSettings.ConfigFilePath, false))),
            Component.For<TlsProxyConfiguration>().UsingFactoryMethod(() => TlsProxyConfigurationFile.Load(ProgramSettings.ConfigFilePath, true)).OnlyNewServices().LifestyleSingleton(),
            Component.For<ServiceRunner>().OnlyNewServices());
        // The Windows handler depends on the named WindowsServiceInstaller registered by AddServices, so it
        // is registered under the same platform check and AddServices must run first.
        if (OperatingSystem.IsWindows())
        {
            container.Register(Component.For<WindowsServiceVerbHandler>().UsingFactoryMethod<WindowsServiceVerbHandler>(kernel => new WindowsServiceVerbHandler(KernelExtensions.GetInstance<WindowsServiceInstaller>(kernel, "RebexTlsProxy"), KernelExtensions.GetInstance<ConsoleAppVerbHandler>(kernel))));
        }
        return container;
    }

    public static WindsorContainer CreateContainer()
    {
        // The order matters: AddServices registers the named WindowsServiceInstaller that AddConsoleApp's
        // Windows handler resolves.
        return (WindsorContainer)new WindsorContainer().AddServices().AddConsoleApp();
    }
}
