using System.Globalization;
using System.Threading;

namespace Melvezo
{
    public static class Platform
    {
        /// <summary>
        /// Numbers in tables, configs and saves are written with '.', whatever the device's locale.
        /// </summary>
        public static void Initialize()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }
}
