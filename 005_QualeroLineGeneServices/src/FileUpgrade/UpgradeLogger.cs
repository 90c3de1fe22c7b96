/*
 * Supplies a logger named FileUpgradeLogger, fetched on the first read of Default and reused
 * afterwards.
 */
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services.FileUpgrade
{
    public static class UpgradeLogger
    {

        private static ILogger _logger;
        public static ILogger Default
        {
            get
            {
                if (_logger == null)
                    _logger = LogManager.Default.GetLogger("FileUpgradeLogger");
                return _logger;
            }
        }
    }
}
