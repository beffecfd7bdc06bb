/*
 * Keeps the card and transaction fields of one payment result and hands them to the register as
 * one '|'-separated string.
 */
using System;

namespace MaskeEFTPepper
{
    /// <summary>
    /// Die Kartendaten einer erfolgreichen Zahlung.
    /// </summary>
    public class objCardInfo
    {
        private string _szCardType = String.Empty;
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

        /// <summary>
        /// Each getter of the result is read once here; the object keeps those strings and does not
        /// go back to the result.
        /// </summary>
        public objCardInfo(PepperAssembly.EftTrxResult r)
        {
            _szCardType = r.getCardType();
            _szCardName = r.getCardName();
            _szCardNbr = r.getCardNbr();
            _szCardExpDate = r.getCardExpDate();
            _szTrxRefNbrOut = r.getTrxRefNbrOut();
            _szTrxDate = r.getTrxDate();
            _szTrxTime = r.getTrxTime();
            _szAuthNbr = r.getAuthNbr();
            _szTerminalID = r.getTerminalID();
            _szBookkeepingPeriod = r.getBookkeepingPeriod();
            _szContractNbr = r.getContractNbr();
            _szReferalText = r.getReferalText();
            _pcReceiptSignature = r.getReceiptSignature();
            _szJournalLevel = r.getJournalLevel();
        }

        /// <summary>
        /// Die Kartendaten zur Übergabe an die Kasse, getrennt durch '|'.
        /// </summary>
        public string GetTrxUebergabeString()
        {
            // The field order is what the reader of the string relies on: a result with card type
            // D, name GIROCARD, number ************1234, expiry 2701 and reference 7 gives a
            // string starting "D|GIROCARD|************1234|2701|7|". Empty values keep their
            // place, so the 13 separators are there whatever values are empty, and a null value is
            // joined as an empty one.
            return String.Join("|", new string[] { _szCardType, _szCardName, _szCardNbr, _szCardExpDate, _szTrxRefNbrOut,
                _szTrxDate, _szTrxTime, _szAuthNbr, _szTerminalID, _szBookkeepingPeriod, _szContractNbr, _szReferalText,
                _pcReceiptSignature, _szJournalLevel });
        }
    }
}
