/*
 * Writes one formatted exception record while an instance is being constructed. The record goes to
 * a per-register text log in the working directory, to a copy in the server folder when that
 * folder exists, and then to an Error entry in the Windows Application event log. Failures in
 * either writer are swallowed, so building a logger does not throw because of the log.
 */
namespace MaskeEFTPepper
{
    using System;
    using System.Diagnostics;
    using System.IO;

    internal class clsLogException
    {
        private bool isPsqlEx = false;
        private string ws = "000";
        private string message = string.Empty;
        private string datum = string.Empty;

        public clsLogException(Exception ex, string ws)
        {
            this.ws = ws;
            this.isPsqlEx = false;
            // Each record is the timestamp prefix, then the exception message, stack trace, source
            // and target site on one entry.
            this.message = this.CreateLogDatum() + string.Format("Exception: {0} \n\nStack: {1}", ex.Message, ex.StackTrace + " " + ex.Source + " " + ex.TargetSite);
            // A text log that cannot be opened (in use, not writable) is skipped, so the event
            // log entry is still written and the logger never throws to the caller.
            try
            {
                this.WriteIntoAsciiLog();
            }
            catch
            {
            }
            this.WriteIntoLog();
        }

        private string CreateLogDatum()
        {
            DateTime now = DateTime.Now;
            // Two-digit year: a year of 2024 prints as "24".
            string year = string.Format("{0:D2}", now.Year - 2000);
            string month = string.Format("{0:D2}", now.Month);
            string day = string.Format("{0:D2}", now.Day);
            string hour = string.Format("{0:D2}", now.Hour);
            string minute = string.Format("{0:D2}", now.Minute);
            string second = string.Format("{0:D2}", now.Second);
            string millisecond = string.Format("{0:D3}", now.Millisecond);
            // Both date fields hold the same date. For example, 5 March 2024 at 14:07:09.042 gives
            // "CD:05.03.24 KD:05.03.24 14:07:09,042PW:0 ".
            this.datum = "CD:" + day + "." + month + "." + year + " KD:" + day + "." + month + "." + year + " " + hour + ":" + minute + ":" + second + "," + millisecond + "PW:0 ";
            return this.datum;
        }

        private void WriteIntoLog()
        {
            try
            {
                string source = "MaskeX3000.Service";
                // Checking or creating the event source can fail, for example without rights to
                // create it; the catch swallows that and no event entry is written.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog log = new EventLog {
                    Source = source
                };
                log.WriteEntry(this.message, EventLogEntryType.Error);
                log.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends to kalog&lt;ws&gt;.log relative to the working directory. If that write throws,
        /// the server-folder copy is skipped too.
        /// </summary>
        private void WriteIntoAsciiLog()
        {
            using (StreamWriter writer = new StreamWriter("kalog" + this.ws + ".log", true))
            {
                writer.WriteLine(this.message);
                writer.Close();
            }
            if (Directory.Exists(@"C:\MFSERVER"))
            {
                using (StreamWriter writer2 = new StreamWriter(@"c:\mfserver\kalog" + this.ws + ".log", true))
                {
                    writer2.WriteLine(this.message);
                    writer2.Close();
                }
            }
        }
    }
}
