/*
 * Wraps the Pepper card-terminal library in a stateful handler for one cash register, identified
 * by the ws string. The constructor copies the library files into the pepper directory, gets the
 * library instance, initialises it and deletes old print files. ConfigEftTreiber then reads the
 * PEPPER ini section and configures the driver. After that, EftOpen, EftTrx, EftStatus,
 * EftUtility, EftEodJournal and EftClose talk to the terminal. Each call returns a bool or a state
 * and leaves details in shared fields (_displayText, _errorMessage as "code|text", _statusCode,
 * _cardinfo, _uebergabe), with result code 10 as success. Receipts the library writes are moved to
 * numbered Beleg files, and caught exceptions are logged through clsLogException and turned into
 * false or NotOK.
 */
using System;
using System.IO;

using PepperAssembly;
using System.Xml;

namespace MaskeEFTPepper
{
    /// <summary>
    /// Carries the display text and raw result code of the library call that raised OnPepperEvent.
    /// Only ConfigEftTreiber and EftOpen raise it, and only when eventson was true in the
    /// constructor.
    /// </summary>
    public class PepperEventArgs : EventArgs
    {
        // message text
        public string Message;

        //result code of last eft-operation
        public int ResultCode;

        public PepperEventArgs(string message, int resultcode)
        {
            Message = message;
            ResultCode = resultcode;
        }
    }

    /// <summary>
    /// Subscribers run synchronously inside the driver method that got the result, before that
    /// method returns its bool.
    /// </summary>
    public delegate void PepperEventHandlerDelegate(PepperEventArgs e);

    /// <summary>
    /// Zustand des Treibers, wie ihn EftUtilityState liefert.
    /// </summary>
    public enum EftStateMachine
    {
        /// <summary>
        /// EftUtilityState also returns NotOK for a missing library, a failed utility call, an
        /// exception or an unknown state code, so NotOK does not tell these cases apart.
        /// </summary>
        NotOK,
        /// <summary>
        /// EftUtilityState picks each of the other five members from one specific numeric string in
        /// the utility XML; see the mapping there.
        /// </summary>
        PowerUp,
        CloseRecoveryN,
        OpenRecoveryN,
        Closed,
        OpenendOK
    }

    /// <summary>
    /// Befehle für EftUtility.
    /// </summary>
    public enum UtilityOpCode
    {
        /// <summary>
        /// EftUtility turns each member into a one-character op code byte; commit sends the same
        /// byte as EftUtilityConfirmation.
        /// </summary>
        abort,
        commit,
        diagnosis,
        eject,
        summeryReport,
        ticketreprint
    }

    /// <summary>
    /// clsPepperAssemblyHandler dient der Behandlung der Pepper-Methoden und bietet eine Schnittstelle für den Aufruf.
    /// </summary>
    public class clsPepperAssemblyHandler
    {

        /// <summary>
        /// Meldet Displaytext und ResultCode des Kartenlesers, wenn Events eingeschaltet sind.
        /// </summary>
        public event PepperEventHandlerDelegate OnPepperEvent;

        /// <summary>
        /// Stays null when the pepper directory is missing or the constructor failed; every driver
        /// method checks it first and then returns false or NotOK.
        /// </summary>
        private PepperAssembly.Pepper _pepper = null;
        /// <summary>
        /// Register number as text. ConfigEftTreiber parses it with UInt16.Parse and EftOpen with
        /// Int16.Parse, so a non-numeric value makes both end in their catch. It is also part of
        /// the log and Beleg file names.
        /// </summary>
        private string _ws = "000";
        private string _paramIniFileName = "param.ini";
        private string _errorMessage = String.Empty;
        private string _uebergabe = String.Empty;

		/// <summary>
		/// A clsLogException writes its log entry while it is being constructed, so assigning a new
		/// one here is what records each caught exception.
		/// </summary>
		private clsLogException _log = null;
        private clsIniFile _ini = null;


        private bool _isReadIniOK = false;
        /// <summary>
        /// Gates every driver call. It is set from library initialisation, refreshed by
        /// ConfigEftTreiber, and cleared by a failed configuration, by CleanUpDriver and by
        /// exceptions in initialise or finalise.
        /// </summary>
        private bool _eftTreiberOK = false;
        /// <summary>
        /// True only after EftConfigDriver answered 20; each ConfigEftTreiber call resets it first.
        /// </summary>
        private bool _recoveryNeeded = false;
        /// <summary>
        /// Set to true only by a successful EftOpen and cleared by every EftClose outcome.
        /// EftUtility and EftUtilityConfirmation refuse to run while it is false.
        /// </summary>
        private bool _iseftOpen = false;
        private string additionalXMLConfig = string.Empty;
        // Displaytext der Eft
        private string _displayText = String.Empty;
        // StautsCode der Eft
        private string _statusCode = String.Empty;
        // Status Text des Lesers
        private string StateMachine = String.Empty;
        //Variabeln zur Übergabe
        private string _szCardType = String.Empty;
        /// <summary>
        /// EftTrx resets these transfer fields before each transaction, while the values the
        /// library returns are read into _cardinfo.
        /// </summary>
        private string _szCardName = String.Empty;
        private string _szCardNbr = String.Empty;
        private string _szCardExpDate = String.Empty;
        private string _szTrxRefNbrOut = String.Empty;
        private string _szTrxDate = String.Empty;
        private string _szTrxTime = String.Empty;
        private string _szAuthNbr = String.Empty;
        private string _szTerminalID = String.Empty;
        private string _szBookkeepingPeriod = String.Empty;
        private string _szContractNbr = String.Empty;
        private string _szReferalText = String.Empty;
        private string _pcReceiptSignature = String.Empty;
        private string _szJournalLevel = String.Empty;

      // Die Dateien mit den Protokollen
      private string _eftopenfile = "EFTOPEN.TXT";
      /// <summary>
      /// Like _eftopenfile, these bare names are replaced in the constructor by paths inside the
      /// pepper directory; the driver is told to write each receipt type to its own file.
      /// </summary>
      private string _eftclosefile = "EFTCLOSE.TXT";
      private string _efttrxfile = "EFTTRX.TXT";
      private string _eftcctrxfile = "EFTCCTRX.TXT";
      private string _eftdifffile = "EFTDIFF.TXT";
      private string _efteodfile = "EFTEOD.TXT";
      private string _eftjourfile = "EFTJOUR.TXT";
      private string _eftinifile = "EFTINI.TXT";

      // Die Grundlegenden Eintragungen in den Configdriver
      private ushort _serialPort = 3;
      /// <summary>
      /// Overridden by the constructor's type argument (35 when it does not parse) and again by an
      /// ini TERMINALTYP above zero.
      /// </summary>
      private ushort _payTermType =38;
      private ushort _languageCode = 1;
      private string _ipAdress = string.Empty;
      private ushort _cashRegisterNbr = 1;
      /// <summary>
      /// ConfigEftTreiber replaces this with "40" before it is sent.
      /// </summary>
      private string _receiptFormat = "24";
      private UInt16 _mbxfilesw = 0;
      /// <summary>
      /// The company and POS id are overwritten in ConfigEftTreiber and the shop id in the
      /// constructor, so the field initialisers never reach the driver.
      /// </summary>
      private String _companyID = "pelrivex";
      private String _shopID = "pelrivex"; 
      private String _posID = "X3000";
      private String _mbxFilename = "Transaktionenmbx.xml";

        /// <summary>
        /// Gets the last error message
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        /// <summary>
        /// Built only on a successful EftTrx and not cleared on failure, so after a failed
        /// transaction it still holds the previous success.
        /// </summary>
        public string Uebergabe
        {
            get { return _uebergabe; }
        }

        public bool IsReadIniOK
        {
            get { return _isReadIniOK; }
        }

        public bool EftTreiberOK
        {
            get { return _eftTreiberOK; }
        }

        public bool RecoveryNeeded
        {
            get { return _recoveryNeeded; }
        }

        public bool IseftOpen
        {
            get { return _iseftOpen; }
        }

        public string DisplayText
        {
            get { return _displayText; }
        }

        public string StatusCode
        {
            get { return _statusCode; }
        }

        /// <summary>
        /// Int32.Parse throws while _statusCode is still empty, so read this only after EftStatus
        /// has succeeded at least once.
        /// </summary>
        public int iStatusCode
        {
            get { return Int32.Parse(_statusCode); }
        }

        /// <summary>
        /// Null until the first successful EftTrx, then replaced on each success.
        /// </summary>
        private objCardInfo _cardinfo;
        public objCardInfo Cardinfo
        {
            get { return _cardinfo; }
            set { _cardinfo = value; }
        }


        /// <param name="ws">Kartenlesernr.</param>
        /// <param name="paramIniFileName">Parameter Datei</param>
        /// <param name="eventson">Sollen das unaufgeforderete Events im Messagefeld. auftreten</param>
        /// <param name="serial">Serialer Port</param>
        /// <param name="ip">IP-Adresse bei Verwendung des IP-Adapters</param>
        /// <param name="type">Kartenleser Typ</param>
        /// <param name="faname">Adapter, z.B. IPA2000 oder USB</param>
        public clsPepperAssemblyHandler(string ws, string paramIniFileName,bool eventson, string serial,string ip, string type, string faname)
        {
          _ws = ws;
          _paramIniFileName = paramIniFileName;
          _eventsOn = eventson;
          // This runs before the try block, so a null ip throws NullReferenceException straight to
          // the caller.
          _ipAdress = ip.Trim();

          ushort value = 0;

            // A serial that does not parse falls back to port 1, not to the field default 3. For
            // example "COM3" gives 1, while "3" gives 3.
            if (!ushort.TryParse(serial, out value))
          {
            _serialPort = 1;
          }
          else
            _serialPort = value;

          // A type that does not parse becomes 35; a positive TERMINALTYP in the ini can still
          // replace it during configuration.
          if (!ushort.TryParse(type, out value))
          {
            _payTermType = 35;
          }
          else
            _payTermType = value;

          // All print files go into this one directory, so DeletePrintfiles and RenamePrintFiles
          // find the receipts where the driver writes them.
          string pepperPath = @"C:\mfserver\pepper";

          _eftopenfile = pepperPath + @"\EFTOPEN.TXT";
          _eftclosefile = pepperPath + @"\EFTCLOSE.TXT";
          _efttrxfile = pepperPath + @"\EFTTRX.TXT";
          _eftcctrxfile = pepperPath + @"\EFTCCTRX.TXT";
          _eftdifffile = pepperPath + @"\EFTDIFF.TXT";
          _efteodfile = pepperPath + @"\EFTEOD.TXT";
          _eftjourfile = pepperPath + @"\EFTJOUR.TXT";
          _eftinifile = pepperPath + @"\EFTINI.TXT";
          // ConfigEftTreiber does not change the shop id, so this value is the one sent to the
          // driver.
          _shopID = "X3000";

          try
          {
				// Without the directory _pepper stays null and initialisation returns false.
				// _eftTreiberOK ends false, so every later driver call returns false without doing
				// anything.
				if (System.IO.Directory.Exists(pepperPath))
                {
                    // CopyFiles swallows its own errors, so a failed copy does not stop
                    // getInstance from being tried.
                    CopyFiles(pepperPath);
                    _pepper = PepperAssembly.Pepper.getInstance();
                }
                
				if (clsInitialisePepperLibrary())
                {
                    _eftTreiberOK = true;
                }
				else
				{
					_eftTreiberOK = false;
				}
            // Runs even when initialisation failed. DeletePrintfiles rethrows, which lands in the
            // catch below and sets _pepper to null, so a failed deletion disables the driver even
            // after a successful init.
            DeletePrintfiles();
          }
          catch (Exception ex)
		  {
				_log = new clsLogException(ex, ws);
				_pepper = null;
          }
        }
        /// <summary>
        /// Copies pepper.dll, pepper_config.xml and cardtypes.pep from the working directory into
        /// path when the dll is missing there, and overwrites all three when the dll sizes differ.
        /// Errors are swallowed, so a copy that stops partway leaves the remaining files as they
        /// were.
        /// </summary>
        private void CopyFiles(string path)
        {
            string pdllpath = path + @"\pepper.dll";
            string configpath = path + @"\pepper_config.xml";
            string peppertypepath = path + @"\cardtypes.pep";
            try
            {
                if (!System.IO.File.Exists(pdllpath))
                {
                    System.IO.File.Copy(@"pepper.dll", pdllpath);
                    System.IO.File.Copy(@"pepper_config.xml", configpath);
                    System.IO.File.Copy(@"cardtypes.pep", peppertypepath);
                }
                else
                {
                    System.IO.FileInfo fileinfosource = new FileInfo(@"pepper.dll");
                    System.IO.FileInfo fileinfotarget = new FileInfo(pdllpath);
                    // Only the dll length is compared. For example, a changed pepper_config.xml
                    // next to a dll of the same size is not copied.
                    if (fileinfosource.Length != fileinfotarget.Length)
                    {
                        System.IO.File.Copy(@"pepper.dll", pdllpath, true);
                        System.IO.File.Copy(@"pepper_config.xml", configpath, true);
                        System.IO.File.Copy(@"cardtypes.pep", peppertypepath, true);
                    }
                }
            }
            catch (Exception)
              {
            }


        }

		/// <summary>
		/// Returns true only when EftInitializeLibrary answers 10. A null _pepper or any other code
		/// gives false, and an exception also clears _eftTreiberOK.
		/// </summary>
		private bool clsInitialisePepperLibrary()
		{
			try
			{
				if (_pepper != null)
				{
					EftInitializeLibraryParam p = new EftInitializeLibraryParam(0);
					EftInitializeLibraryResult r = _pepper.EftInitializeLibrary(p);

					switch (r.getResultCode())
					{
						case 10:  //Success
							{
								return true;
							}
						default:
							{
								break;
							}
						} // switch


					return false;

					}

				return false;
            }
			catch (Exception ex)
			{
				_log = new clsLogException(ex, _ws);
				_eftTreiberOK = false;
				return false;
			}

		} // clsInitialisePepperLibrary


        /// <summary>
        /// Uses the same result mapping as initialisation: true only on 10. Success does not clear
        /// _eftTreiberOK, so the other methods still pass their gate afterwards.
        /// </summary>
        public bool clsFinalisePepperLibrary()
        {
          try
          {
              if (_pepper != null)
              {
                    PepperAssembly.EftFinalizeLibraryResult r = _pepper.EftFinalizeLibrary();
                switch (r.getResultCode())
                    {
                        case 10:  //Success
                            {
                                return true;
                            }
                        default:
                            {
                                break;
                            }
                    } // switch

              

                return false;
                }
            return false;
            }
          catch (Exception ex)
          {
            _log = new clsLogException(ex, _ws);
              _eftTreiberOK = false;
			     return false;
          }
        }  //  FinalisePepperLibrary

        /// <summary>
        /// Needs _eftTreiberOK from the constructor. It reads the PEPPER ini keys, fills the
        /// configuration parameter and calls EftConfigDriver. Codes 10 and 20 return true, and 20
        /// also sets _recoveryNeeded. Any other code clears _eftTreiberOK, and since only the
        /// constructor sets it back, a new handler is then needed.
        /// </summary>
        public bool ConfigEftTreiber()
        {

            _recoveryNeeded = false;
            string baudrate = "";
            string terminalid = string.Empty;
            string paswort = string.Empty; 
            string configbytevalue = string.Empty;

            try
            {
                if (_eftTreiberOK)
                {
                  // Stays false if reading the ini throws, for example on a non-numeric
                  // TERMINALTYP.
                  _isReadIniOK = false;

                  _ini = new clsIniFile(_paramIniFileName);

                  // Auslesen der Werte aus der Ini-Datei aus dem Abschnitt PEPPER


                  string TerminalType = _ini.IniReadValue("PEPPER", "TERMINALTYP");
                  if (!string.IsNullOrEmpty(TerminalType))
                  {
                      // UInt16.Parse throws on a non-numeric value, which ends in the catch with
                      // false. A value of 0 keeps the type chosen in the constructor.
                      UInt16 type = UInt16.Parse(_ini.IniReadValue("PEPPER", "TERMINALTYP"));

                      if (type > 0)
                      {
                          _payTermType = type;
                      }
                  }

                  string config = _ini.IniReadValue("PEPPER", "CONFIGVALUE");
                  if (!string.IsNullOrEmpty(config))
                  {
                      configbytevalue = _ini.IniReadValue("PEPPER", "CONFIGVALUE");
                  }


                //Terminal ID
                  string id = _ini.IniReadValue("PEPPER", "TERMINALID");
                  if (!string.IsNullOrEmpty(id))
                  {
                      terminalid = id;
                  }

                  string pswrd = _ini.IniReadValue("PEPPER", "PASSWORD");
                  if (!string.IsNullOrEmpty(pswrd))
                  {
                      paswort = pswrd;
                  }


                   // These values are fixed here whatever the ini contains.
                   _languageCode = 1;

                   // _ws must parse as UInt16; for example "007" becomes register 7, while "A1"
                   // throws and the method returns false.
                   _cashRegisterNbr = UInt16.Parse(_ws);
                  _receiptFormat = "40";   //Druckbreite
                  _mbxfilesw = 0;
                  _companyID = "PELRIVEX";
                  _posID = "X3000";
                   _mbxFilename = "mbx.xml";
                   // An empty BAUDRATE means no baud-rate XML is added below.
                   baudrate = _ini.IniReadValue("PEPPER", "BAUDRATE"); 

                    // Set before the _pepper check, so it is true even when no library instance
                    // exists and the method returns false.
                    _isReadIniOK = true;

                    if (_pepper != null)
                    {

                        PepperAssembly.EftConfigDriverResult r;
                        PepperAssembly.EftConfigDriverParam p = new PepperAssembly.EftConfigDriverParam();
                        p.setComPort(_serialPort);
                        p.setIPAddress(_ipAdress);
                        p.setPayTermType(_payTermType);
                        p.setLanguageCode(_languageCode);
                        p.setCashRegisterNbr(_cashRegisterNbr);
                        p.setReceiptFormat(_receiptFormat);
                        p.setMbxFileSw(_mbxfilesw);
                        p.setMbxCompanyId(_companyID);
                        p.setMbxShopId(_shopID);
                        p.setMbxPosId(_posID);
			                  p.setMbxFile(_mbxFilename);
                        p.setOpenPrintFile(_eftopenfile);
                        p.setClosePrintFile(_eftclosefile);
                        p.setTrxPrintFile(_efttrxfile);
                        p.setCCTrxPrintFile(_eftcctrxfile);
                        p.setDiffPrintFile(_eftdifffile);
                        p.setEodPrintFile(_efteodfile);
                        p.setJourPrintFile(_eftjourfile);
                        p.setIniPrintFile(_eftinifile);

                        // The XML blocks below are chosen by _payTermType, and each is a complete
                        // document. The type 20 block carries the baud rate again under a
                        // different element name.
                        if (!string.IsNullOrEmpty(baudrate))
                        {
                            p.setXmlAdditionalParameters("<xml><BaudRate>" + baudrate +"</BaudRate></xml>");
                        }

                        if (_payTermType == 50)
                        {
                            p.setXmlAdditionalParameters("<xml><TicketPrintingModeValue>ecr</TicketPrintingModeValue></xml>");
                        }
                        if (_payTermType == 20) //palmpay
                        {
                            p.setXmlAdditionalParameters("<xml><TerminalIdentificationString>" + terminalid +
                                                          "</TerminalIdentificationString> <BaudRateValue>" + baudrate + "</BaudRateValue> <MerchantPasswordString>" + paswort + "</MerchantPasswordString></xml>");
                        }
                        // For types 8 and 55, and for 29 and 10 below, an empty CONFIGVALUE falls
                        // back to a fixed default byte, while a non-empty ini value is inserted as
                        // it stands.
                        if ((_payTermType == 8) || _payTermType == 55)
                        {
                            if (string.IsNullOrEmpty(configbytevalue))
                                p.setXmlAdditionalParameters("<xml><ConfigByteValue>158</ConfigByteValue></xml>");
                            else
                                p.setXmlAdditionalParameters("<xml><ConfigByteValue>" + configbytevalue + "</ConfigByteValue></xml>");
                        }
                        if (_payTermType == 29)
                        {
                            if (string.IsNullOrEmpty(configbytevalue))
                                p.setXmlAdditionalParameters("<xml><ConfigByteValue>190</ConfigByteValue></xml>");
                            else
                                p.setXmlAdditionalParameters("<xml><ConfigByteValue>" + configbytevalue + "</ConfigByteValue></xml>");
                        }
                        // Type 10 adds SwapTicketsFlag only when the ini supplies a config value.
                        if (_payTermType == 10) //ingenico
                        {
                            if (string.IsNullOrEmpty(configbytevalue))
                                p.setXmlAdditionalParameters("<xml><ConfigByteValue>158</ConfigByteValue></xml>");
                            else
                                p.setXmlAdditionalParameters("<xml><ConfigByteValue>" + configbytevalue + "</ConfigByteValue> <SwapTicketsFlag>true</SwapTicketsFlag></xml>");
                        }


                        r = _pepper.EftConfigDriver(p);
                        switch (r.getResultCode())
                        {
                            case 10:  //Success
                               _displayText = r.getDisplayText();
                               _eftTreiberOK = true;
                               if (OnPepperEvent != null && _eventsOn)
                                      OnPepperEvent(new PepperEventArgs(_displayText, r.getResultCode()));
                                return true;

                            case 20:
                                _displayText = r.getDisplayText();
                                _eftTreiberOK = true;
                                _recoveryNeeded = true;
                                if (OnPepperEvent != null && _eventsOn)
                                    OnPepperEvent(new PepperEventArgs(_displayText, r.getResultCode()));
                                return true;
                            default:
                               _displayText = r.getDisplayText();
                               // D2 pads to at least two digits, so code 3 gives "03|" followed by
                               // the display text, and -10 stays "-10".
                               string result = string.Format("{0:D2}", r.getResultCode());
                               _errorMessage = result + "|" + _displayText;
                               _eftTreiberOK = false;
                               _recoveryNeeded = false;
                               if (OnPepperEvent != null && _eventsOn)
                                 OnPepperEvent(new PepperEventArgs(_displayText, r.getResultCode()));

                                return false;
                        }//switch
                    }

                // Reached when the ini was read but _pepper is null.
                return false;
            }

            return false;
            }
          catch (Exception ex)
          {
			  _log = new clsLogException(ex, _ws);
              return false;
          }
        }


        /// <summary>
        /// Öffnet den Treiber, markiert aber nicht das Open im Pepper Open Online
        /// Öffnet den EFt-Resourcen
        /// Set the eft to OPENED, initiate the terminal and put the card reader in
        /// IDLE-THERE-WAITING-FOR-CARD state. This is the default state for the EFT-Driver.

        /// For more information on this subject see IFSF standards pertaining to EFT-Card-Reader
        /// integration, especially the Mandatory Handshake document for Terminal devices.
        /// </summary>
        /// <returns> bool True -> Driver open</returns>
        public bool EftOpen()
        {
            try
            {
                if (_pepper != null)
                {
 
                    if (_eftTreiberOK)
                    {
                        // Int16.Parse throws for a non-numeric _ws; the catch then returns false
                        // with _iseftOpen false.
                        PepperAssembly.EftOpenParam p = new PepperAssembly.EftOpenParam(Int16.Parse(_ws));
                        PepperAssembly.EftOpenResult r = _pepper.EftOpen(p);
                        switch (r.getResultCode())
                        {
                            // Only this code and exceptions clear _iseftOpen. The default branch
                            // leaves it unchanged, so an earlier open state survives other failure
                            // codes.
                            case -10:
                                _displayText = r.getDisplayText();

                                string resultCode1 = String.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode1 + "|" + _displayText;
                                _iseftOpen = false;
                                if(OnPepperEvent != null && _eventsOn)
                                    OnPepperEvent(new PepperEventArgs(_displayText, r.getResultCode()));

                                return false;

                            case 10:  //Success
                                _displayText = r.getDisplayText();

                                // Success also fills _errorMessage, as "10|text", so it is not
                                // empty after an open.
                                string resultCode = string.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode + "|" + _displayText;
                                _iseftOpen = true;
                                // Moves the open receipt to a numbered Beleg file; a failed move
                                // is ignored and the open still counts as successful.
                                if (!RenamePrintFiles(_eftopenfile))
                                     {}
                                if (OnPepperEvent != null && _eventsOn)
                                    OnPepperEvent(new PepperEventArgs(_displayText, r.getResultCode()));

                                return true; 

                            default:
                                _displayText = r.getDisplayText();
                                string resultCode2 = String.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode2 + "|" + _displayText;
                                if (OnPepperEvent != null && _eventsOn)
                                    OnPepperEvent(new PepperEventArgs(_displayText, r.getResultCode()));

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                _iseftOpen = false;
                return false;
            }

        } // EftOpen

       /// <summary>
       /// Schließt den Kanal im Pepper zum Kartenleser
       /// </summary>
        public bool EftClose()
        {
            try
            {
                if (_pepper != null)
                {
                    if (_eftTreiberOK)
                    {
                        // No OnPepperEvent is raised on close, whatever the result.
                        PepperAssembly.EftCloseResult r = _pepper.EftClose();
                        switch (r.getResultCode())
                        {
                            case -10:
                                _displayText = r.getDisplayText();

                                string resultCode1 = String.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode1 + "|" + _displayText;
                                _iseftOpen = false;

                                return false;

                            case 10:  //Success
                                _displayText = r.getDisplayText();
                                // Every outcome clears _iseftOpen, so EftUtility refuses to run
                                // until EftOpen succeeds again.
                                _iseftOpen = false;
                                if (!RenamePrintFiles(_eftclosefile))
                                     {}

                                return true;

                            default:
                                _iseftOpen = false;

                                _displayText = r.getDisplayText();

                                string resultCode = String.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode + "|" + _displayText;

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                _iseftOpen = false;
                return false;
            }

        } // EftClose

        /// <summary>
        /// Clears _eftTreiberOK whatever the result code, so every later driver call on this
        /// handler returns false.
        /// </summary>
        public bool CleanUpDriver()
        {
            try
            {
                if (_pepper != null)
                {
                    if (_eftTreiberOK)
                    {
                        PepperAssembly.EftCleanupDriverResult r = _pepper.EftCleanupDriver();
                        switch (r.getResultCode())
                        {
                            case 10:  //Success
                                _eftTreiberOK = false;

                                return true;

                            default:
                                _eftTreiberOK = false;

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return false;
            }




        } // CleanUp




        /// <summary>
        /// Benennt die Druckfile um, damit im NT Spooler nicht 1000fach gedruckt wird
        /// </summary>
        /// <param name="filename"></param>
        private bool RenamePrintFiles(string filename)
        {
            // Moves filename to the first free of ten slots, Beleg<ws>_1 to _10 in the CC
            // directory. For example, with ws "005" and slots 1 and 2 taken, it moves to
            // Beleg005_3.TXT. With all ten taken it returns false and the file stays put. A
            // missing source makes File.Move throw, which also gives false.
            try
            {
              for (int i = 1; i < 11; i++)
              {
                string newfilename = @"C:\mfserver\CC\Beleg" + _ws + "_" + i.ToString() + ".TXT";
                if(!File.Exists(newfilename))
                {
                    File.Move(filename, newfilename);
                    return true;
                }
              }

                return false;
            }
            catch 
            {
                return false;
            }

        }

        /// <summary>
        /// Deletes the open, transaction, card transaction, close and end-of-day print files plus
        /// all ten Beleg slots; the journal, diff and ini print files are kept.
        /// </summary>
        private void DeletePrintfiles()
        {
            try
            {
                // File.Delete ignores a missing file but throws when the folder is missing. The
                // exception is rethrown to the constructor.
                File.Delete(_eftopenfile);
                File.Delete(_efttrxfile);
                File.Delete(_eftcctrxfile);
                File.Delete(_eftclosefile);
                File.Delete(_efteodfile);

                for (int i = 1; i < 11; i++)
                {
                    string newfilename = @"C:\mfserver\CC\Beleg" + _ws + "_" + i.ToString() + ".TXT";
                    if (File.Exists(newfilename))
                       File.Delete(newfilename);
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Maps _statusCode from the last successful EftStatus. An empty or unknown code gives the
        /// row of plus signs.
        /// </summary>
        public string GetStatusTextFromStatusCode()
        {
            switch (_statusCode.Trim())
            {
                case "0":
                    return "Nicht vorhanden";
                case "1":
                    return "Inaktiv";
                case "2":
                    return "Aktiv";
                case "3":
                    return "Aktiv Karte vorhanden";
                case "4":
                    return "Aktiv Karte vorhanden, PIN nicht OK";
                case "5":
                    return "Nicht Karte vorhanden, PIN OK oder nicht notwendig";
                case "6":
                    return "Aktiv Transaktion wird verarbeitet";
                case "7":
                    return "Terminal nicht bereit, Transaktion wurde nicht verarbeitet";
                case "8":
                    return "Error";
                              
                default:
                    return "++++++++++++++++++++";
            }
        }

        /// <summary>
        /// Gibt den Status des Kartenlesers zurück
        /// </summary>
        public bool EftStatus()
        {
            // Only a result of 10 updates _statusCode, so any failure leaves the previous value in
            // place.
            try
            {
                if (_pepper != null)
                {
                    if (_eftTreiberOK)
                    {
                        PepperAssembly.EftStatusResult r;
                        PepperAssembly.EftStatusParam p = new PepperAssembly.EftStatusParam();

                        r = _pepper.EftStatus(p);
                        switch (r.getResultCode())
                        {
                            case -10:
                                _displayText = r.getDisplayText();

                                return false;

                            case 10:  //Success
                                _displayText = r.getDisplayText();
                               _statusCode = r.getStatusCode();

                                return true;

                            default:
                                _displayText = r.getDisplayText();

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if




                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return false;
            }
        } // EftStatus

        private bool _eventsOn = false;
        /// <summary>
        /// Clears the error and display text first, so a failed call never shows leftovers from the
        /// previous transaction. Unlike the utility calls it does not require _iseftOpen. The
        /// arguments go to the library unchanged.
        /// </summary>
        public bool EftTrx(string amount, string currency, UInt16 trackprecense, string refNbrIn, UInt16 trxtype, string cardiformation)
        {
          _errorMessage = String.Empty;
          _displayText = String.Empty;
            //Variabeln zur Übergabe
            _szCardName = String.Empty;
          _szCardNbr = String.Empty;
            _szCardType = String.Empty;
            _szCardExpDate = String.Empty;
            _szTrxRefNbrOut = String.Empty;
            _szTrxDate = String.Empty;
            _szTrxTime = String.Empty;
            _szAuthNbr = String.Empty;
            _szTerminalID = String.Empty;
            _szBookkeepingPeriod = String.Empty;
            _szContractNbr = String.Empty;
            _szReferalText = String.Empty;
            _pcReceiptSignature = String.Empty;
            _szJournalLevel = String.Empty;

            try
            {
                if (_pepper != null)
                {
                    if (_eftTreiberOK)
                    {
                        PepperAssembly.EftTrxParam p = new PepperAssembly.EftTrxParam();
                        p.setAmount(amount);
                        p.setCurrency(currency);
                        p.setTrackPresence(trackprecense);
                        p.setTrxRefNbrIn(refNbrIn);
                        p.setTrxType(trxtype);
                        p.setCardInformation(cardiformation);
                       

                      PepperAssembly.EftTrxResult r = _pepper.EftTrx(p);
                        switch (r.getResultCode())
                        {
                            case -10:
                                _displayText = r.getDisplayText();

                                string resultCode1 = string.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode1 + "|" + _displayText;

                                return false;

                            case 10:  //Success

                                _displayText = r.getDisplayText();
                                // objCardInfo is built from the whole result, and
                                // GetTrxUebergabeString turns it into the text exposed as
                                // Uebergabe.
                                _cardinfo = new objCardInfo(r);

                                _uebergabe = _cardinfo.GetTrxUebergabeString();
                                // Both the card-transaction receipt and the transaction receipt
                                // are moved, each into its own slot. One transaction can therefore
                                // use two of the ten Beleg slots.
                                if (!RenamePrintFiles(_eftcctrxfile))
                                     {}
                                if (!RenamePrintFiles(_efttrxfile))
                                     {}
                                return true;

                            default:
                                _displayText = r.getDisplayText();

                                string resultCode = string.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode + "|" + _displayText;

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return false;
            }
        } // EftTrx

        /// <summary>
        /// Sends the same 'c' byte as EftUtility with commit, and needs both an open terminal and a
        /// configured driver.
        /// </summary>
        public bool EftUtilityConfirmation()
        {
            try
            {
                if (_pepper != null)
                {
                    if (_iseftOpen && _eftTreiberOK)
                    {
                        PepperAssembly.EftUtilityResult r;
                        PepperAssembly.EftUtilityParam p = new PepperAssembly.EftUtilityParam(Convert.ToByte('c'));

                        r = _pepper.EftUtility(p);
                        switch (r.getResultCode())
                        {
                            case -10:

                                return false;

                            case 10:  //Success

                                return true;

                            default:

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return false;
            }
        } // Eft Utility Confirmation

        /// <summary>
        /// Unlike EftUtility it does not require _iseftOpen, so the state can be queried before
        /// opening or after closing.
        /// </summary>
        public EftStateMachine EftUtilityState()
        {
            try
            {
                if (_pepper != null)
                {
                    if (_eftTreiberOK)
                    {
                        PepperAssembly.EftUtilityResult r;
                        PepperAssembly.EftUtilityParam p = new PepperAssembly.EftUtilityParam(Convert.ToByte('s'));

                        r = _pepper.EftUtility(p);
                        switch (r.getResultCode())
                        {
                            case -10:

                                return EftStateMachine.NotOK;

                            case 10:  //Success
                                // Walks the root's direct children and returns on the first one
                                // whose text matches one of five codes, skipping any others. No
                                // match gives NotOK, and malformed XML throws XmlException, which
                                // the catch also turns into NotOK.
                                string state = r.getXmlAdditionalParameters();
                                XmlDocument XMLDoc = new XmlDocument();
                                XMLDoc.LoadXml(state);
                                XmlElement root = XMLDoc.DocumentElement;
                                foreach (XmlNode node in root)
                                {
                                    switch (node.InnerText)
                                    {
                                        case "1051":
                                            return EftStateMachine.OpenendOK;
                            	        case "1011":
                                            return EftStateMachine.PowerUp;
                                        case "1021":
                                            return EftStateMachine.CloseRecoveryN;
                                        case "1031":
                                            return EftStateMachine.OpenRecoveryN;
                                        case "1041":
                                              return EftStateMachine.Closed;

                                   }
                                }
                                return EftStateMachine.NotOK;

                            default:
                                return EftStateMachine.NotOK;
                        } // switch
                    } //if

                    return EftStateMachine.NotOK;
                } //if

                return EftStateMachine.NotOK;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return EftStateMachine.NotOK;
            }
        } // EftUtilityState

        /// <summary>
        /// Maps the op code to its byte before the try. Only success or failure is returned: no
        /// display text or error message is stored.
        /// </summary>
        public bool EftUtility(UtilityOpCode opCode)
        {
            byte confirmation = Convert.ToByte('c');

            switch (opCode)
            {
                case UtilityOpCode.abort:
                    confirmation = Convert.ToByte('0');
                    break;
                case UtilityOpCode.commit:
                    confirmation = Convert.ToByte('c');
                    break;
                case UtilityOpCode.diagnosis:
                    confirmation = Convert.ToByte('%');
                    break;
                case UtilityOpCode.eject:
                    confirmation = Convert.ToByte('1');
                    break;
                case UtilityOpCode.summeryReport:
                    confirmation = Convert.ToByte('+');
                    break;
                case UtilityOpCode.ticketreprint:
                    confirmation = Convert.ToByte('#');
                    break;
            } //switch


            try
            {
                if (_pepper != null)
                {
                    if (_iseftOpen && _eftTreiberOK)
                    {
                        PepperAssembly.EftUtilityResult r;
                        PepperAssembly.EftUtilityParam p = new PepperAssembly.EftUtilityParam(confirmation);

                        r = _pepper.EftUtility(p);
                        switch (r.getResultCode())
                        {
                            case -10:

                                return false;

                            case 10:  //Success

                                return true;

                            default:

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return false;
            }
        } // EftUtility



        /// <summary>
        /// Sends end-of-day op code '-'. Only on success is the end-of-day print file moved to a
        /// Beleg slot.
        /// </summary>
        public bool EftEodJournal()
        {
            _errorMessage = String.Empty;
            try
            {
                if (_pepper != null)
                {
                    if (_eftTreiberOK)
                    {
                        PepperAssembly.EftEndOfDayResult r;
                        PepperAssembly.EftEndOfDayParam p = new PepperAssembly.EftEndOfDayParam();
                        p.setOpCode(Convert.ToByte('-'));

                        r = _pepper.EftEndOfDay(p);
                        switch (r.getResultCode())
                        {
                            case -10:
                                _displayText = r.getDisplayText();

                                string resultCode1 = String.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode1 + "|" + _displayText;

                                return false;

                            case 10:  //Success
                                _displayText = r.getDisplayText();
                                 
                                if (!RenamePrintFiles(_efteodfile))
                                     {}


			    return true;

                            default:
                                _displayText = r.getDisplayText();
                                string resultCode = String.Format("{0:D2}", r.getResultCode());
                                _errorMessage = resultCode + "|" + _displayText;

                                return false;
                        } // switch
                    } //if

                    return false;
                } //if

                return false;
            }
            catch (Exception ex)
            {
				_log = new clsLogException(ex, _ws);
                return false;
            }




        } // EftEodJournal



    } // clsPepperAssemblyHandler
}
