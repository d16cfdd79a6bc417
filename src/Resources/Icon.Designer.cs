namespace WcfServiceLibrary.Resources
{
    using System.ComponentModel;
    using System.Resources;

    /// <summary>
    /// Icons of Helper.Services by their Id: blank placeholder images.
    /// </summary>
    internal class Icon
    {
        private static System.Resources.ResourceManager resourceMan;

        internal Icon()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new System.Resources.ResourceManager("WcfServiceLibrary.Resources.Icon", typeof(Icon).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
