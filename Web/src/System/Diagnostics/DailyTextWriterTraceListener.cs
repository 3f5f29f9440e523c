/*
 * Writes trace output to a file whose name gets today's local date inserted before the extension.
 * The date is fixed once, when the listener is built: trace.log becomes trace_yyyy-MM-dd.log in
 * the same folder.
 */
using System.IO;

namespace System.Diagnostics
{
    public class DailyTextWriterTraceListener : TextWriterTraceListener
    {
        public DailyTextWriterTraceListener(string fileName) : base(RollOverPath(fileName))
        {

        }
        private static string RollOverPath(string fileName)
        {
            DateTime today = DateTime.Today;
            return Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_" + today.ToString("yyyy-MM-dd") + Path.GetExtension(fileName));
        }
    }
}
