namespace ExECM.Properties
{
    /// <summary>
    /// Properties/Resources.resx 의 리소스
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("ExECM.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// wss 서버 인증서 (PKCS#12)
        /// </summary>
        internal static byte[] execm_pfx
        {
            get { return (byte[])ResourceManager.GetObject("execm_pfx"); }
        }
    }
}
