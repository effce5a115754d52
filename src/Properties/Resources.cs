using System.Drawing;
using System.Reflection;

namespace Ensure.Properties
{
    /// <summary>
    /// The images embedded from src/Resources/.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap ensure => Load("ensure.png");

        internal static Bitmap check_solid => Load("check_solid.png");

        internal static Bitmap times_solid => Load("times_solid.png");

        private static Bitmap Load(string name)
        {
            // GDI+ reads from the stream for as long as the bitmap lives, so it stays open.
            return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Ensure.Resources." + name));
        }
    }
}
