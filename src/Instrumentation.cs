using System.Diagnostics;

namespace Ensure
{
    public static class Instrumentation
    {
        /// <summary>
        /// StartActivity on this source returns null while no listener subscribes to "Ensure".
        /// </summary>
        public static readonly ActivitySource AS = new ActivitySource("Ensure");
    }
}
