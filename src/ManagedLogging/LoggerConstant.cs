/*
 * Names the event log source (PRODUCT) and log (MODULE) used for error entries.
 */
namespace ManagedLogging
{
    public  class LoggerConstant
    {
        public const string MODULE = "ManagedLogger";
        public const string PRODUCT = "Galaxy";

        public LoggerConstant()
        {

        }
    }
}
