/*
 * xUnit tests run clsPepperAssemblyHandler against the stub driver and check it through return
 * values, properties, raised events, the receipt slot files under C:\mfserver\CC and kalog001.log.
 * Start writes an ini into the test's folder, builds the handler for register 001 and collects its
 * events. Unless told otherwise, it also configures the driver and asserts that this succeeded.
 * Most tests then call the handler in the order a register would: configure, open, pay, end of
 * day, close, clean up and finalise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MaskeEFTPepper;
using Xunit;

// The handler works with paths relative to the working directory and the driver is one instance
// per process: each test runs in a folder of its own, one after the other (one class).
public class HandlerTests : IDisposable
{
    /// <summary>
    /// A new folder per test: xUnit creates the class again for each test, so no test sees
    /// another's ini or log.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "eft" + Guid.NewGuid().ToString("N"));
    private readonly List<PepperEventArgs> _events = new List<PepperEventArgs>();

    public HandlerTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.CurrentDirectory = _dir;
    }

    public void Dispose()
    {
        // The working directory leaves the folder first, because Windows does not delete a
        // directory that is the process's current one.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// configure: false lets a test look at the handler before ConfigEftTreiber; the ini is passed
    /// by relative name, so it is found in the test folder.
    /// </summary>
    private clsPepperAssemblyHandler Start(string ini = "[PEPPER]\nTERMINALTYP=29\nBAUDRATE=9600\n", bool configure = true)
    {
        Directory.CreateDirectory(@"C:\mfserver\pepper");
        File.WriteAllText("param.ini", ini);
        clsPepperAssemblyHandler eft = new clsPepperAssemblyHandler("001", "param.ini", true, "1", "", "8", "USB");
        eft.OnPepperEvent += delegate(PepperEventArgs e) { _events.Add(e); };
        if (configure)
            Assert.True(eft.ConfigEftTreiber());
        return eft;
    }

    private static string Slot(int n)
    {
        return File.ReadAllText(@"C:\mfserver\CC\Beleg001_" + n + ".TXT");
    }

    [Fact]
    public void StartInitialisesDriverAndDeletesOldReceipts()
    {
        // A leftover receipt from an earlier run; constructing the handler alone must remove it.
        File.WriteAllText(@"C:\mfserver\CC\Beleg001_3.TXT", "alt");
        clsPepperAssemblyHandler eft = Start(configure: false);
        Assert.True(eft.EftTreiberOK);
        Assert.False(File.Exists(@"C:\mfserver\CC\Beleg001_3.TXT"));
    }

    [Fact]
    public void ConfigReadsIniAndRaisesEvent()
    {
        clsPepperAssemblyHandler eft = Start();
        Assert.True(eft.IsReadIniOK);
        Assert.False(eft.RecoveryNeeded);
        Assert.Equal("Treiber konfiguriert", eft.DisplayText);
        Assert.Equal(10, Assert.Single(_events).ResultCode);
        Assert.True(eft.EftOpen());
        // The open receipt lands in slot 1 and shows terminal type 29 from the ini.
        Assert.Contains("Terminaltyp: 29", Slot(1));
        // The ini is changed under the same handler; configuring again must still succeed with the
        // new values.
        File.WriteAllText("param.ini", "[PEPPER]\nTERMINALTYP=10\nCONFIGVALUE=158\n");
        Assert.True(eft.ConfigEftTreiber());
    }

    [Fact]
    public void IniNamesMatchWithoutCaseAndCommentsAreSkipped()
    {
        // The commented line and the [OTHER] section are ignored, and " terminaltyp = 55 " matches
        // despite case and spaces, so type 55 reaches the open receipt.
        clsPepperAssemblyHandler eft = Start("[pepper]\n;TERMINALTYP=abc\n terminaltyp = 55 \n[OTHER]\nTERMINALTYP=29\n");
        Assert.True(eft.EftOpen());
        Assert.Contains("Terminaltyp: 55", Slot(1));
    }

    [Fact]
    public void OpenAndCloseMoveReceiptsToSlots()
    {
        clsPepperAssemblyHandler eft = Start();
        Assert.True(eft.EftOpen());
        Assert.True(eft.IseftOpen);
        Assert.True(eft.EftClose());
        Assert.False(eft.IseftOpen);
        Assert.StartsWith("TERMINAL GEOEFFNET", Slot(1));
        Assert.Contains("Zahlungen: 0", Slot(2));
    }

    [Fact]
    public void StatusGivesCodeAndText()
    {
        clsPepperAssemblyHandler eft = Start();
        Assert.True(eft.EftStatus());
        // Status "1" from the closed terminal becomes 1 and "Inaktiv"; after opening, "2" gives
        // "Aktiv".
        Assert.Equal(1, eft.iStatusCode);
        Assert.Equal("Inaktiv", eft.GetStatusTextFromStatusCode());
        eft.EftOpen();
        Assert.True(eft.EftStatus());
        Assert.Equal("2", eft.StatusCode);
        Assert.Equal("Aktiv", eft.GetStatusTextFromStatusCode());
    }

    [Fact]
    public void PaymentHandsOverCardDataAndMovesBothReceipts()
    {
        clsPepperAssemblyHandler eft = Start();
        eft.EftOpen();
        // The card starts with neither 4 nor 5, so it is a girocard of type D; of its 16 digits
        // only the last four show, the part after '=' is the expiry, and "7" comes back as the
        // reference.
        Assert.True(eft.EftTrx("12.50", "EUR", 0, "7", 0, "6725000000001234=2701"));
        Assert.StartsWith("D|GIROCARD|************1234|2701|7|", eft.Uebergabe);
        Assert.Equal(eft.Uebergabe, eft.Cardinfo.GetTrxUebergabeString());
        Assert.StartsWith("KUNDENBELEG", Slot(2));
        Assert.StartsWith("HAENDLERBELEG", Slot(3));
        Assert.Contains("12.50 EUR", Slot(3));
    }

    [Fact]
    public void UtilityCommandsRunWhileOpen()
    {
        clsPepperAssemblyHandler eft = Start();
        eft.EftOpen();
        // Every value of UtilityOpCode must succeed while the terminal is open.
        foreach (UtilityOpCode opCode in Enum.GetValues(typeof(UtilityOpCode)))
            Assert.True(eft.EftUtility(opCode));
        Assert.True(eft.EftUtilityConfirmation());
    }

    [Fact]
    public void StateFollowsTheDriver()
    {
        clsPepperAssemblyHandler eft = Start(configure: false);
        Assert.Equal(EftStateMachine.PowerUp, eft.EftUtilityState());
        eft.ConfigEftTreiber();
        Assert.Equal(EftStateMachine.Closed, eft.EftUtilityState());
        eft.EftOpen();
        Assert.Equal(EftStateMachine.OpenendOK, eft.EftUtilityState());
    }

    [Fact]
    public void EndOfDayMovesJournal()
    {
        clsPepperAssemblyHandler eft = Start();
        eft.EftOpen();
        eft.EftTrx("5.00", "EUR", 0, "1", 0, "4111111111111111=2812");
        Assert.True(eft.EftEodJournal());
        Assert.StartsWith("TAGESABSCHLUSS", Slot(4));
        // The journal in slot 4 sums the single 5.00 payment.
        Assert.Contains("Summe: 5.00", Slot(4));
    }

    [Fact]
    public void ShutDownStopsTheDriver()
    {
        clsPepperAssemblyHandler eft = Start();
        Assert.True(eft.CleanUpDriver());
        Assert.False(eft.EftTreiberOK);
        Assert.False(eft.EftOpen());
        Assert.True(eft.clsFinalisePepperLibrary());
        // A second finalise must fail, as the library is no longer initialised.
        Assert.False(eft.clsFinalisePepperLibrary());
    }

    [Fact]
    public void NonNumericTerminalTypeIsLogged()
    {
        clsPepperAssemblyHandler eft = Start("[PEPPER]\nTERMINALTYP=abc\n", configure: false);
        // a log file held open elsewhere must not turn the logged failure into a crash
        using (new FileStream("kalog001.log", FileMode.Append, FileAccess.Write, FileShare.None))
            Assert.False(eft.ConfigEftTreiber());
        // Once the lock is gone the same failure is written, and the log must name the exception
        // and quote the raw value.
        Assert.False(eft.ConfigEftTreiber());
        string log = File.ReadAllText("kalog001.log");
        Assert.Contains("Exception:", log);
        Assert.Contains("'abc'", log);
    }

    [Fact]
    public void WithoutPepperFolderEveryCallFails()
    {
        File.WriteAllText("param.ini", "[PEPPER]\nTERMINALTYP=8\n");
        // The third constructor argument is false here, unlike in Start; every call is then
        // expected to fail and the state to be NotOK.
        clsPepperAssemblyHandler eft = new clsPepperAssemblyHandler("001", "param.ini", false, "1", "", "8", "USB");
        Assert.False(eft.EftTreiberOK);
        Assert.False(eft.ConfigEftTreiber());
        Assert.False(eft.EftOpen());
        Assert.False(eft.EftStatus());
        Assert.False(eft.EftTrx("1.00", "EUR", 0, "1", 0, "4111111111111111=2812"));
        Assert.False(eft.EftEodJournal());
        Assert.False(eft.CleanUpDriver());
        Assert.False(eft.clsFinalisePepperLibrary());
        Assert.Equal(EftStateMachine.NotOK, eft.EftUtilityState());
    }

    [Fact]
    public void ClosedTerminalRefusesCloseAndUtility()
    {
        clsPepperAssemblyHandler eft = Start();
        Assert.False(eft.EftClose());
        // The test expects ErrorMessage as the result code and the driver text joined by '|'.
        Assert.Equal("-10|Terminal nicht geöffnet", eft.ErrorMessage);
        Assert.False(eft.EftUtility(UtilityOpCode.ticketreprint));
        Assert.False(eft.EftUtilityConfirmation());
    }

    [Fact]
    public void FailedPaymentKeepsHandOver()
    {
        clsPepperAssemblyHandler eft = Start();
        eft.EftOpen();
        eft.EftTrx("1.00", "EUR", 0, "1", 0, "4111111111111111=2812");
        string uebergabe = eft.Uebergabe;
        Assert.False(eft.EftTrx("abc", "EUR", 0, "2", 0, "4111111111111111=2812"));
        Assert.Equal("-10|Ungültiger Betrag", eft.ErrorMessage);
        Assert.False(eft.EftTrx("2.00", "EUR", 0, "3", 0, ""));
        Assert.Equal("-10|Keine Karte", eft.ErrorMessage);
        // Failed payments leave the hand-over string of the last successful one in place.
        Assert.Equal(uebergabe, eft.Uebergabe);
    }

    [Fact]
    public void ConfigWhileOpenNeedsRecovery()
    {
        clsPepperAssemblyHandler eft = Start();
        eft.EftOpen();
        // Configuring while the terminal is open still returns true, but it flags recovery and
        // raises an event with code 20.
        Assert.True(eft.ConfigEftTreiber());
        Assert.True(eft.RecoveryNeeded);
        Assert.Equal(20, _events[_events.Count - 1].ResultCode);
    }

    [Fact]
    public void ConfigAfterFinaliseFailsWithCodeAndText()
    {
        clsPepperAssemblyHandler eft = Start();
        eft.clsFinalisePepperLibrary();
        Assert.False(eft.ConfigEftTreiber());
        Assert.Equal("-10|Bibliothek nicht initialisiert", eft.ErrorMessage);
        Assert.False(eft.EftTreiberOK);
    }
}
