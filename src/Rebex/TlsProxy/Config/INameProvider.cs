/*
 * Maps a property name to the name shown in configuration messages.
 */
namespace Rebex.TlsProxy.Config {
    public interface INameProvider {
        string GetName(string propertyName);
    }
}
