// Stand-in for Rhino: RhinoEtoApp from RhinoCommon.
using Eto.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>
        /// Rhino's main window; the host makes it when it starts.
        /// </summary>
        public static Window MainWindow { get; internal set; }
    }
}
