namespace Rebex.TlsProxy.Core
{
    public static class RuntimeInformation
    {
        /// <summary>
        /// The program's file version.
        /// </summary>
        public static string ProductVersion => nohxi.liyii.ToString();
    }
}
