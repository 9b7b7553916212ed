namespace Fennovo.Agent.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Fennovo.Agent.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Icon Error
        {
            get { return ((global::System.Drawing.Icon)(ResourceManager.GetObject("Error"))); }
        }

        internal static global::System.Drawing.Icon Free
        {
            get { return ((global::System.Drawing.Icon)(ResourceManager.GetObject("Free"))); }
        }

        internal static global::System.Drawing.Icon Session
        {
            get { return ((global::System.Drawing.Icon)(ResourceManager.GetObject("Session"))); }
        }

        internal static global::System.Drawing.Icon Work
        {
            get { return ((global::System.Drawing.Icon)(ResourceManager.GetObject("Work"))); }
        }
    }
}
