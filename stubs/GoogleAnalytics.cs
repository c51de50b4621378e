// Stand-in for the Google Analytics client: the analytics service is not rebuilt here, so an event is written to the log and nothing is sent.
using BRIVABEX.Installer.Logging;
using System;

namespace BRIVABEX.Installer.Http
{
    public static class GoogleAnalytics
    {
        private static readonly ILogger logger = Logger.GetCurrentClassLogger();

        public static void Ping(Guid session, string eventName, string product)
        {
            logger.Info("Analytics event (not sent)", new { session, eventName, product });
        }
    }
}
