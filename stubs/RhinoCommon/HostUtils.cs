// Stand-in for Rhino: HostUtils from RhinoCommon.
namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>
        /// Which Rhino this is. It answers the real OS until the host sets it, so that the Windows
        /// and the Mac paths of a plug-in can both run here.
        /// </summary>
        public static bool RunningOnWindows { get; set; } = System.OperatingSystem.IsWindows();
    }
}
