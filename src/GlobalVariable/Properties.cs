/*
 * Holds two process-wide static strings that any code may read or set.
 */
namespace GlobalVariable
{
    public static class Properties
    {
        public static string ClientName;
        public static string PseudoClientName;
    }
}
