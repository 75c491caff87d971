using Eto.Drawing;

namespace CommandMoment
{
    /// <summary>
    /// RhinoCommon gives plug-ins no call for a command's toolbar icon, so the icon is drawn here:
    /// the first letter of the command's name, centred on a plain square.
    /// </summary>
    internal static class RhinoCommandIconProvider
    {
        private static readonly Color Square = Color.FromArgb(74, 59, 47);

        /// <summary>
        /// Returns a new image each time; the caller owns it and disposes it when it is replaced.
        /// </summary>
        internal static Image Get(CommandMomentState state, int size)
        {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppRgba);
            var letter = string.IsNullOrEmpty(state.Name) ? "?" : state.Name.Substring(0, 1).ToUpperInvariant();
            using (var graphics = new Graphics(bitmap))
            using (var font = new Font(FontFamilies.Monospace, System.Math.Max(1, size / 2), FontStyle.Bold))
            {
                graphics.Clear(Square);
                var measured = graphics.MeasureString(font, letter);
                graphics.DrawText(font, Colors.White, (size - measured.Width) / 2, (size - measured.Height) / 2, letter);
            }
            return bitmap;
        }
    }
}
