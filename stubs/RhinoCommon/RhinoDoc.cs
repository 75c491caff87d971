// Stand-in for Rhino: the document and its views, of which the plug-in only asks for a redraw.
namespace Rhino
{
    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; internal set; }

        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        /// <summary>
        /// There are no viewports here, so there is nothing to draw again.
        /// </summary>
        public void Redraw()
        {
        }
    }
}
