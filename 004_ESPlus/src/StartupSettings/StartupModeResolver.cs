/*
 * Holds one process-wide startup mode string and maps it to a code from 0 to 3 by comparing it
 * with four looked-up resource strings. The static constructor sets the default to the string that
 * maps to 0.
 */
using System.Runtime.CompilerServices;


namespace StartupSettings
{
    class StartupModeResolver
    {
        static StartupModeResolver()
        {
            StartupModeResolver.startupMode = ResourceLookup.ResourceStrings.aaWCPlSFLl(11292);
        }

        /// <summary>
        /// Internal and static, so code elsewhere in the assembly can assign it directly, bypassing
        /// SetStartupMode; no locking guards it.
        /// </summary>
        internal static string startupMode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetStartupMode(string mode)
        {
            StartupModeResolver.startupMode = mode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetStartupModeCode()
        {
            // String equality here is ordinal and case-sensitive, and all four resources are
            // looked up again on each call.
            if (StartupModeResolver.startupMode == ResourceLookup.ResourceStrings.aaWCPlSFLl(11292))
            {
                return 0;
            }
            if (StartupModeResolver.startupMode == ResourceLookup.ResourceStrings.aaWCPlSFLl(11410))
            {
                return 1;
            }
            if (StartupModeResolver.startupMode == ResourceLookup.ResourceStrings.aaWCPlSFLl(11422))
            {
                return 2;
            }
            if (StartupModeResolver.startupMode == ResourceLookup.ResourceStrings.aaWCPlSFLl(11450))
            {
                return 3;
            }
            // Any unmatched value, including null, yields 0, the same code as the default.
            return 0;
        }
    }
}
