
namespace Rebex.TlsProxy.Util
{
	public static class Documentation
	{
		/// <summary>
		/// The page shown without a verb (docs/TlsProxy/_.md).
		/// </summary>
		public static string DefaultPage => nohxi.DefaultDocsPage;
	}
}
