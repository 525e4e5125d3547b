/*
 * Rhino plug-in class: the constructor stores itself in a static Instance property, and OnLoad
 * reports success without further setup.
 */
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using System.Runtime.Versioning;

namespace melmevan
{
    public class melmevan : PlugIn
    {
        public melmevan()
        {
            Instance = this;
        }

        public static melmevan Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            return Rhino.PlugIns.LoadReturnCode.Success;
        }
    }
}
