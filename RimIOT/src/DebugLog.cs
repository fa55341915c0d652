/*
 * Wraps the game log so that debug messages and warnings exist only in builds that define
 * RIMIOT_DEBUG.
 */
using System.Diagnostics;
using Verse;

namespace RimIOT
{
    /// <summary>
    /// Conditional debug logging. All calls are compiled out entirely
    /// unless RIMIOT_DEBUG is defined.
    /// Define RIMIOT_DEBUG in project scripting symbols to re-enable.
    /// </summary>
    public static class DebugLog
    {
        /// <summary>
        /// With the symbol undefined, the compiler drops each call site along with its argument
        /// evaluation, so interpolated strings passed in cost nothing.
        /// </summary>
        [Conditional("RIMIOT_DEBUG")]
        public static void Message(string text) => Log.Message(text);

        [Conditional("RIMIOT_DEBUG")]
        public static void Warning(string text) => Log.Warning(text);
    }
}
