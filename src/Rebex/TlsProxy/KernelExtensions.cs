/*
 * Adds GetInstance shorthands to a Castle kernel that forward to Resolve, either by type alone or
 * by type and component key.
 */
using Castle.MicroKernel;

namespace Rebex.TlsProxy;

public static class KernelExtensions
{
    public static T GetInstance<T>(this IKernel kernel)
    {
        return kernel.Resolve<T>();
    }

    public static T GetInstance<T>(this IKernel kernel, string key)
    {
        return kernel.Resolve<T>(key);
    }
}
