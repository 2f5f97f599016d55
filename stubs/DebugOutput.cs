// Stand-in for HP's debug library (Com.HP.App.HPTools.HPDebug): writes the debug lines to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Com.HP.App.HPTools.HPDebug
{
    public static class DebugOutput
    {
        public enum DebugType
        {
            LOW_DETAIL_INFO = 1,
            VERY_LOW_DETAIL_INFO = 2
        };

        public static void WriteLine(String format, int level, params Object[] args)
        {
            String line = (args != null && args.Length > 0) ? String.Format(format, args) : format;
            Trace.WriteLine(line, level.ToString());
        }
    }
}
