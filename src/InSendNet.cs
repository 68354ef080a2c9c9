/*
 * Holds one process-wide flag, false at start, that any code may read or set.
 */
namespace ZenreNia
{
    public static class InSendNet
    {
        private static bool bInSendJob = false;

        public static bool InSendJob
        {
            get { return InSendNet.bInSendJob; }
            set { InSendNet.bInSendJob = value; }
        }

    }


}
