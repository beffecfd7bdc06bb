/*
 * Runs one whole terminal session from the command line. It builds the handler for register 001
 * with the given ini, configures the driver, then opens and queries the terminal. It pays once per
 * amount and card pair, reprints the ticket, runs the end-of-day journal, closes, cleans up and
 * finalises the library. At the end it prints the receipt files left in C:\mfserver\CC. Only a
 * missing ini argument (exit 2) or a failed configuration (exit 1) stops it early; later failures
 * are printed and it still returns 0.
 */
using System;
using System.IO;
using MaskeEFTPepper;

namespace Example
{
    /// <summary>
    /// Does the cash register's part: starts the library, runs every job once and prints the
    /// receipts it left. Arguments: the ini file, then pairs of amount and card information.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Aufruf: Example <ini> [<Betrag> <Karte>]...");
                return 2;
            }
            // The ini path is made absolute before the working directory moves to the program's
            // folder; in the other order a relative ini argument would be looked up in that folder
            // instead.
            string ini = Path.GetFullPath(args[0]);
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Directory.CreateDirectory(@"C:\mfserver\pepper");

            clsPepperAssemblyHandler eft = new clsPepperAssemblyHandler("001", ini, true, "1", "", "8", "USB");
            eft.OnPepperEvent += delegate(PepperEventArgs e) { Console.WriteLine("Event: " + e.ResultCode + " " + e.Message); };
            Console.WriteLine("EftTreiberOK: " + eft.EftTreiberOK);
            if (!eft.ConfigEftTreiber())
            {
                Console.WriteLine("ConfigEftTreiber: " + eft.ErrorMessage);
                return 1;
            }
            Console.WriteLine("ConfigEftTreiber: True " + eft.DisplayText);
            Console.WriteLine("EftOpen: " + eft.EftOpen() + " " + eft.DisplayText);
            Console.WriteLine("EftStatus: " + eft.EftStatus() + " " + eft.StatusCode + " " + eft.GetStatusTextFromStatusCode());
            Console.WriteLine("EftUtilityState: " + eft.EftUtilityState());
            // Arguments after the ini are read in pairs: for "x.ini 12.50 A 5.00 B", i is 1 and
            // then 3, which gives reference numbers 1 and 2, and a last amount without a card is
            // skipped.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                bool ok = eft.EftTrx(args[i], "EUR", 0, ((i + 1) / 2).ToString(), 0, args[i + 1]);
                Console.WriteLine("EftTrx " + args[i] + ": " + ok + " " + (ok ? eft.Uebergabe : eft.ErrorMessage));
            }
            Console.WriteLine("EftUtility ticketreprint: " + eft.EftUtility(UtilityOpCode.ticketreprint));
            Console.WriteLine("EftEodJournal: " + eft.EftEodJournal() + " " + eft.DisplayText);
            Console.WriteLine("EftClose: " + eft.EftClose() + " " + eft.DisplayText);
            Console.WriteLine("EftUtilityState: " + eft.EftUtilityState());
            Console.WriteLine("CleanUpDriver: " + eft.CleanUpDriver());
            Console.WriteLine("clsFinalisePepperLibrary: " + eft.clsFinalisePepperLibrary());

            // Slots 1 to 10 of register 001 are checked, and missing ones are skipped.
            for (int n = 1; n < 11; n++)
            {
                string slot = @"C:\mfserver\CC\Beleg001_" + n + ".TXT";
                if (File.Exists(slot))
                    Console.WriteLine("\n" + slot + ":\n" + File.ReadAllText(slot));
            }
            return 0;
        }
    }
}
