/*
 * Registers the application's components in a Castle Windsor container. AddCoreServices adds the
 * configuration validator and, on Windows only, a Windows service component named "RebexTlsProxy".
 * AddConsoleServices adds the verb handlers, both forms of configuration and the certificate
 * provider. On Windows its ServiceVerbHandler resolves that named service, so AddCoreServices must
 * run first, which CreateContainer does.
 */
namespace TlsProxyTool;

using System;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FluentValidation;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.TlsProxy.Licensing;
using System.Runtime.Versioning;

/// <summary>
/// Configures the container.
/// </summary>
public static class WindsorInstaller
{
    public static IWindsorContainer AddCoreServices(this IWindsorContainer container)
    {
        container.Register(Component.For<IValidator<TlsProxyConfiguration>>().ImplementedBy<ConfigurationValidator>().LifestyleTransient());

        if (OperatingSystem.IsWindows())
        {
            // The service is registered by name so that ServiceVerbHandler can fetch this exact
            // registration with ResolveNamed.
            container.Register(Component.For<ProxyWindowsService>().Named("RebexTlsProxy")
                .UsingFactoryMethod(() => new ProxyWindowsService(ServiceDefaults.Settings)));
        }
        return container;
    }

    public static IWindsorContainer AddConsoleServices(this IWindsorContainer container)
    {
        container.Register(Component
            .For<ConsoleAppVerbHandler>()
            , Component.For<RenewVerbHandler>()
            , Component.For<RefreshVerbHandler>()
            , Component.For<CertInfoVerbHandler>()
            , Component.For<RawConfiguration>().UsingFactoryMethod(() => new(ConfigurationLoader.Load(ConfigurationPaths.Default, false)))
            , Component.For<TlsProxyConfiguration>().UsingFactoryMethod(() => ConfigurationLoader.Load(ConfigurationPaths.Default, true)).OnlyNewServices().LifestyleSingleton()
            , Component.For<ICertificateProvider>().ImplementedBy<CertificateProvider>().OnlyNewServices()
        );
        if (OperatingSystem.IsWindows())
        {
            container.Register(Component
                .For<ServiceVerbHandler>()
                    .UsingFactoryMethod(kernel => new(kernel.ResolveNamed<ProxyWindowsService>("RebexTlsProxy"), kernel.ResolveService<ConsoleAppVerbHandler>()))
            );
        }
        return container;
    }

    public static WindsorContainer CreateContainer()
    {
        // The cast is needed because the extension methods return the IWindsorContainer interface,
        // while this method returns the concrete WindsorContainer type.
        return (WindsorContainer)new WindsorContainer().AddCoreServices().AddConsoleServices();
    }
}
