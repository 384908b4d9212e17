using System;
using System.Net;

namespace QuasaVik.Prestarter
{
    /// <summary>
    /// Настройка сетевого стека престартера.
    /// </summary>
    internal static class NetworkBootstrap
    {
        /// <summary>
        /// Числовые значения уровней TLS из <see cref="SecurityProtocolType"/>.
        /// TLS 1.3 в перечислении целевой версии .NET нет, поэтому он
        /// задан числом.
        /// </summary>
        private const int Tls10 = (int)SecurityProtocolType.Tls;
        private const int Tls11 = (int)SecurityProtocolType.Tls11;
        private const int Tls12 = (int)SecurityProtocolType.Tls12;
        private const int Tls13 = 3 << 12;

        public static void Configure()
        {
            // Сначала всё вплоть до TLS 1.3, затем без него, в крайнем случае только TLS 1.2.
            int[] offers = { Tls10 | Tls11 | Tls12 | Tls13, Tls10 | Tls11 | Tls12, Tls12 };

            foreach (int bits in offers)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = (SecurityProtocolType)bits;
                    Logger.Write("TLS: SecurityProtocol = " + ServicePointManager.SecurityProtocol);
                    break;
                }
                catch (NotSupportedException)
                {
                    // Старые .NET не умеют то, что мы просим первым делом — идём
                    // по списку до первого набора, который стек примет.
                }
            }

            ServicePointManager.DefaultConnectionLimit = 16;

            ServicePointManager.Expect100Continue = false;
        }
    }
}
