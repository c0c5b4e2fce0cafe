using System;

namespace HPCommon
{
    /// <summary>
    /// Where the server software runs from.
    /// </summary>
    public static class HPEnv
    {
        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string ProgDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
