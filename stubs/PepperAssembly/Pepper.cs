// Stand-in for the card terminal driver's .NET assembly (namespace PepperAssembly): no terminal is
// attached. It keeps the driver's state (library initialised, driver configured, terminal open),
// writes the receipts to the configured print files and answers 10 (success), -10 (failure) or 20
// (configured while the terminal is still open). Only the members that MaskeEFTPepper calls.
using System;
using System.Globalization;
using System.IO;

namespace PepperAssembly
{
    public class Pepper
    {
        private static Pepper _instance = null;

        private bool _initialised, _configured, _open;
        private string _openPrintFile, _closePrintFile, _trxPrintFile, _ccTrxPrintFile, _eodPrintFile;
        private ushort _cashRegisterNbr, _payTermType;
        // payments since opening, payments since the last end of day, authorisations, end-of-day runs
        private int _openCount, _eodCount, _authNbr, _eodRuns;
        private decimal _openTotal, _eodTotal;

        public static Pepper getInstance()
        {
            if (_instance == null)
                _instance = new Pepper();
            return _instance;
        }

        private static T Answer<T>(T r, int code, string text) where T : EftResult
        {
            r.resultCode = code;
            r.displayText = text;
            return r;
        }

        private static string Now()
        {
            return DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
        }

        public EftInitializeLibraryResult EftInitializeLibrary(EftInitializeLibraryParam p)
        {
            _initialised = true;
            _configured = _open = false;
            _openCount = _eodCount = _authNbr = _eodRuns = 0;
            _openTotal = _eodTotal = 0;
            return Answer(new EftInitializeLibraryResult(), 10, "Bibliothek initialisiert");
        }

        public EftFinalizeLibraryResult EftFinalizeLibrary()
        {
            if (!_initialised)
                return Answer(new EftFinalizeLibraryResult(), -10, "Bibliothek nicht initialisiert");
            _initialised = _configured = _open = false;
            return Answer(new EftFinalizeLibraryResult(), 10, "Bibliothek beendet");
        }

        public EftConfigDriverResult EftConfigDriver(EftConfigDriverParam p)
        {
            if (!_initialised)
                return Answer(new EftConfigDriverResult(), -10, "Bibliothek nicht initialisiert");
            _openPrintFile = p.openPrintFile;
            _closePrintFile = p.closePrintFile;
            _trxPrintFile = p.trxPrintFile;
            _ccTrxPrintFile = p.ccTrxPrintFile;
            _eodPrintFile = p.eodPrintFile;
            _cashRegisterNbr = p.cashRegisterNbr;
            _payTermType = p.payTermType;
            _configured = true;
            if (_open)
                return Answer(new EftConfigDriverResult(), 20, "Treiber konfiguriert, Recovery notwendig");
            return Answer(new EftConfigDriverResult(), 10, "Treiber konfiguriert");
        }

        public EftOpenResult EftOpen(EftOpenParam p)
        {
            if (!_configured)
                return Answer(new EftOpenResult(), -10, "Treiber nicht konfiguriert");
            File.WriteAllText(_openPrintFile, "TERMINAL GEOEFFNET\n" + Now() + "\nKasse: " + _cashRegisterNbr
                + "\nTerminaltyp: " + _payTermType + "\n");
            _open = true;
            _openCount = 0;
            _openTotal = 0;
            return Answer(new EftOpenResult(), 10, "Terminal geöffnet");
        }

        public EftCloseResult EftClose()
        {
            if (!_open)
                return Answer(new EftCloseResult(), -10, "Terminal nicht geöffnet");
            File.WriteAllText(_closePrintFile, "TERMINAL GESCHLOSSEN\n" + Now() + "\nZahlungen: " + _openCount
                + "\nSumme: " + _openTotal.ToString("0.00", CultureInfo.InvariantCulture) + "\n");
            _open = false;
            return Answer(new EftCloseResult(), 10, "Terminal geschlossen");
        }

        public EftCleanupDriverResult EftCleanupDriver()
        {
            if (!_configured)
                return Answer(new EftCleanupDriverResult(), -10, "Treiber nicht konfiguriert");
            _configured = _open = false;
            return Answer(new EftCleanupDriverResult(), 10, "Treiber aufgeräumt");
        }

        public EftStatusResult EftStatus(EftStatusParam p)
        {
            if (!_configured)
                return Answer(new EftStatusResult(), -10, "Treiber nicht konfiguriert");
            EftStatusResult r = new EftStatusResult();
            r.statusCode = _open ? "2" : "1";
            return Answer(r, 10, _open ? "Terminal aktiv" : "Terminal inaktiv");
        }

        public EftTrxResult EftTrx(EftTrxParam p)
        {
            decimal amount;
            if (!_open)
                return Answer(new EftTrxResult(), -10, "Terminal nicht geöffnet");
            if (!decimal.TryParse(p.amount, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                return Answer(new EftTrxResult(), -10, "Ungültiger Betrag");
            if (string.IsNullOrEmpty(p.cardInformation))
                return Answer(new EftTrxResult(), -10, "Keine Karte");

            string[] card = p.cardInformation.Split('=');
            string number = card[0];
            int shown = Math.Max(0, number.Length - 4);
            EftTrxResult r = new EftTrxResult();
            r.cardNbr = new string('*', shown) + number.Substring(shown);
            r.cardExpDate = card.Length > 1 ? card[1] : String.Empty;
            r.cardName = number.StartsWith("4") ? "VISA" : number.StartsWith("5") ? "MASTERCARD" : "GIROCARD";
            r.cardType = r.cardName == "GIROCARD" ? "D" : "C";
            r.trxRefNbrOut = p.trxRefNbrIn;
            r.trxDate = DateTime.Now.ToString("dd.MM.yyyy");
            r.trxTime = DateTime.Now.ToString("HH:mm:ss");
            r.authNbr = string.Format("{0:D6}", ++_authNbr);
            r.terminalID = string.Format("{0:D8}", _cashRegisterNbr);
            r.bookkeepingPeriod = (_eodRuns + 1).ToString();

            string text = "\nBetrag: " + amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + p.currency + "\nKarte: " + r.cardName
                + " " + r.cardNbr + "\nReferenz: " + r.trxRefNbrOut + "\nAutorisierung: " + r.authNbr + "\n" + Now() + "\n";
            File.WriteAllText(_ccTrxPrintFile, "KUNDENBELEG" + text);
            File.WriteAllText(_trxPrintFile, "HAENDLERBELEG" + text);
            _openCount++;
            _openTotal += amount;
            _eodCount++;
            _eodTotal += amount;
            return Answer(r, 10, "Zahlung erfolgt");
        }

        public EftUtilityResult EftUtility(EftUtilityParam p)
        {
            if (!_initialised)
                return Answer(new EftUtilityResult(), -10, "Bibliothek nicht initialisiert");
            if (p.opCode == (byte)'s')
            {
                EftUtilityResult r = new EftUtilityResult();
                r.xmlAdditionalParameters = "<xml><StateMachine>" + (_open ? "1051" : _configured ? "1041" : "1011") + "</StateMachine></xml>";
                return Answer(r, 10, "Status");
            }
            string command;
            switch ((char)p.opCode)
            {
                case 'c': command = "Bestätigung"; break;
                case '0': command = "Abbruch"; break;
                case '%': command = "Diagnose"; break;
                case '1': command = "Karte auswerfen"; break;
                case '+': command = "Summenbericht"; break;
                case '#': command = "Belegwiederholung"; break;
                default: return Answer(new EftUtilityResult(), -10, "Unbekannter Befehl");
            }
            if (!_open)
                return Answer(new EftUtilityResult(), -10, "Terminal nicht geöffnet");
            return Answer(new EftUtilityResult(), 10, command + " ausgeführt");
        }

        public EftEndOfDayResult EftEndOfDay(EftEndOfDayParam p)
        {
            if (!_configured)
                return Answer(new EftEndOfDayResult(), -10, "Treiber nicht konfiguriert");
            if (p.opCode != (byte)'-')
                return Answer(new EftEndOfDayResult(), -10, "Unbekannter Befehl");
            File.WriteAllText(_eodPrintFile, "TAGESABSCHLUSS\n" + Now() + "\nZahlungen: " + _eodCount
                + "\nSumme: " + _eodTotal.ToString("0.00", CultureInfo.InvariantCulture) + "\n");
            _eodCount = 0;
            _eodTotal = 0;
            _eodRuns++;
            return Answer(new EftEndOfDayResult(), 10, "Tagesabschluss erfolgt");
        }
    }

    public class EftInitializeLibraryParam
    {
        public EftInitializeLibraryParam(int mode) { }
    }

    public class EftConfigDriverParam
    {
        internal ushort payTermType, cashRegisterNbr;
        internal string openPrintFile, closePrintFile, trxPrintFile, ccTrxPrintFile, eodPrintFile;

        public void setComPort(ushort value) { }
        public void setIPAddress(string value) { }
        public void setPayTermType(ushort value) { payTermType = value; }
        public void setLanguageCode(ushort value) { }
        public void setCashRegisterNbr(ushort value) { cashRegisterNbr = value; }
        public void setReceiptFormat(string value) { }
        public void setMbxFileSw(ushort value) { }
        public void setMbxCompanyId(string value) { }
        public void setMbxShopId(string value) { }
        public void setMbxPosId(string value) { }
        public void setMbxFile(string value) { }
        public void setOpenPrintFile(string value) { openPrintFile = value; }
        public void setClosePrintFile(string value) { closePrintFile = value; }
        public void setTrxPrintFile(string value) { trxPrintFile = value; }
        public void setCCTrxPrintFile(string value) { ccTrxPrintFile = value; }
        public void setDiffPrintFile(string value) { }
        public void setEodPrintFile(string value) { eodPrintFile = value; }
        public void setJourPrintFile(string value) { }
        public void setIniPrintFile(string value) { }
        // The driver reads the additional parameters as one XML document; malformed XML throws.
        public void setXmlAdditionalParameters(string value) { System.Xml.Linq.XDocument.Parse(value); }
    }

    public class EftOpenParam
    {
        public EftOpenParam(short cashRegisterNbr) { }
    }

    public class EftStatusParam
    {
    }

    public class EftTrxParam
    {
        internal string amount, currency, trxRefNbrIn, cardInformation;

        public void setAmount(string value) { amount = value; }
        public void setCurrency(string value) { currency = value; }
        public void setTrackPresence(ushort value) { }
        public void setTrxRefNbrIn(string value) { trxRefNbrIn = value; }
        public void setTrxType(uint value) { }
        public void setCardInformation(string value) { cardInformation = value; }
    }

    public class EftUtilityParam
    {
        internal byte opCode;

        public EftUtilityParam(byte opCode) { this.opCode = opCode; }
    }

    public class EftEndOfDayParam
    {
        internal byte opCode;

        public void setOpCode(byte value) { opCode = value; }
    }

    public class EftResult
    {
        internal int resultCode;
        internal string displayText = String.Empty;

        public int getResultCode() { return resultCode; }
        public string getDisplayText() { return displayText; }
    }

    public class EftInitializeLibraryResult : EftResult { }
    public class EftFinalizeLibraryResult : EftResult { }
    public class EftConfigDriverResult : EftResult { }
    public class EftOpenResult : EftResult { }
    public class EftCloseResult : EftResult { }
    public class EftCleanupDriverResult : EftResult { }
    public class EftEndOfDayResult : EftResult { }

    public class EftStatusResult : EftResult
    {
        internal string statusCode = String.Empty;

        public string getStatusCode() { return statusCode; }
    }

    public class EftUtilityResult : EftResult
    {
        internal string xmlAdditionalParameters = String.Empty;

        public string getXmlAdditionalParameters() { return xmlAdditionalParameters; }
    }

    public class EftTrxResult : EftResult
    {
        internal string cardType = String.Empty, cardName = String.Empty, cardNbr = String.Empty, cardExpDate = String.Empty;
        internal string trxRefNbrOut = String.Empty, trxDate = String.Empty, trxTime = String.Empty, authNbr = String.Empty;
        internal string terminalID = String.Empty, bookkeepingPeriod = String.Empty;

        public string getCardType() { return cardType; }
        public string getCardName() { return cardName; }
        public string getCardNbr() { return cardNbr; }
        public string getCardExpDate() { return cardExpDate; }
        public string getTrxRefNbrOut() { return trxRefNbrOut; }
        public string getTrxDate() { return trxDate; }
        public string getTrxTime() { return trxTime; }
        public string getAuthNbr() { return authNbr; }
        public string getTerminalID() { return terminalID; }
        public string getBookkeepingPeriod() { return bookkeepingPeriod; }
        public string getContractNbr() { return String.Empty; }
        public string getReferalText() { return String.Empty; }
        public string getReceiptSignature() { return String.Empty; }
        public string getJournalLevel() { return String.Empty; }
    }
}
