using System;
using System.Collections.Generic;
using System.Linq;

namespace LogPreprocessor
{
    /// <summary>
    /// Information required to create a Module's Severity Filter table
    /// </summary>
    /// <remarks>
    /// This object will be stored in a SortedList<string, CLogModule> for each Module's ID name (e.g. "BSP").
    /// In addition, to export a file with the MAC Message lists, we need a SortedList<UInt16, struct> with each message Id as the key and the string as the value.
    /// This information can be obtained by combining the MAC format information with the CProperites and a regex match string.
    /// </remarks>
    class CLogModule
    {
        #region---------- General Message Priority Definitions ----------

        private const int AD = 6;       // DEBUG
        private const int AE = 4;       // ERROR
        private const int AN = 0;       // NONE
        private const int AV = 5;       // EVENT
        private const int AX = 7;       // EXCEPTION
        private const int Ai = 2;       // ALARM
        private const int Aw = 3;       // WARNING

        #endregion

        #region---------- Public Methods ----------

        /// <summary>
        /// Starts with no messages and AllowNone set, so a module with no filter row in the private
        /// file is written with LOG_ALLOW_NONE.
        /// </summary>
        public CLogModule(String sModuleName)
        {
            sName = sModuleName;
            Enumerations = new SortedList<String, UInt16>();
            AllowNone = true;
        }

        /// <summary>
        /// Appends a name with the next implicit value, the way a C enum numbers it. The list is
        /// copied and then swapped in, so a duplicate name throws from SortedList.Add and leaves
        /// Enumerations and NextEnumValue unchanged.
        /// </summary>
        public void AddMessage(String sEnumId)
        {
            SortedList<string, UInt16> newEnum = new SortedList<string, UInt16>(Enumerations);

            newEnum.Add(sEnumId, NextEnumValue);
            Enumerations = newEnum;

            NextEnumValue++;
        }

        /// <summary>
        /// Explicit value, as in NAME = 7; implicit names that follow continue from 8. The UInt16
        /// cast wraps 65535 + 1 to 0.
        /// </summary>
        public void AddMessage(String sEnumId, UInt16 nValue)
        {
            SortedList<string, UInt16> newEnum = new SortedList<string, UInt16>(Enumerations);

            newEnum.Add(sEnumId, nValue);
            Enumerations = newEnum;

            NextEnumValue = (UInt16)(nValue + 1);
        }

        /// <summary>
        /// Value to set for Severity Filter array entry.<br />
        /// E.g. (1 << 0) | (1 << 4) for MODULE_TEST1
        /// </summary>
        /// <returns>Final value.</returns>
        public int GetSeverityFilterValue()
        {
            const int MASK_VALUE = 0x0000FF10;
            const int ALLOW_ALL = (1 << AD) | (1 << AE) | (1 << Ai) | (1 << AN) | (1 << AV) | (1 << Aw) | (1 << AX);

            // NONE takes priority over the rest

            int nValue;

            // calc 16 bit field
            if(AllowNone)
                nValue = MASK_VALUE | (1 << AN);
            else if (AllowAll)
                nValue = MASK_VALUE | ALLOW_ALL;
            else
                nValue = MASK_VALUE |
                        (AllowInfo ? (1 << Ai) : 0) |
                        (AllowException ? (1 << AX) : 0) |
                        (AllowEvent ? (1 << AV) : 0) |
                        (AllowError ? (1 << AE) : 0);

            return nValue;
        }

        public void ListEnumerations()
        {
            foreach (UInt16 value in EnumValues)
                Console.WriteLine("{0}_{1} = {2}", this.Name, GetEnumText(value), value);
        }

        #endregion

        #region ---------- Translation & Support ----------

        /// <summary>
        /// Linear search in name order, so when two names share a value the alphabetically first
        /// one wins. Returns null when no name has the value.
        /// </summary>
        public String GetEnumText(UInt16 nValue)
        {
            foreach (KeyValuePair<String, UInt16> entry in Enumerations)
                if (entry.Value == nValue)
                    return entry.Key;

            return null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name. Names are case sensitive.
        /// </summary>
        public UInt16 GetEnumValue(String sValue)
        {
            return Enumerations[sValue];
        }

        /// <summary>
        /// E.g. Name MODULE_HELLO and enum TEST give MODULE_HELLO_TEST. A value with no name gives
        /// a trailing underscore.
        /// </summary>
        public String GetMessageText(UInt16 nValue)
        {
            return Name + "_" + GetEnumText(nValue);
        }

        /// <summary>
        /// The module Id fills the bits from 9 up and the enum value plus one fills the low 9 bits,
        /// so index 0 is never used. E.g. Id 2, value 5: (2 &lt;&lt; 9) + 5 + 1 = 1030 = 0x0406. An
        /// Id above 127 or a value above 510 no longer fits, and the cast keeps only the low 16
        /// bits.
        /// </summary>
        public UInt16 GetMessageId(UInt16 nValue)
        {
            return (UInt16)((Id << DATA_LOG_MESSAGE_GROUP_BIT_OFFSET) + nValue + 1);
        }

        /// <summary>
        /// Get the EnumValue equivalent to the MessageID, assuming that the MessageID is valid.
        /// </summary>
        /// <param name="messageID">
        /// <para>
        /// Log message id. Broken down to:
        /// </para><para>
        /// DATA_LOG_MESSAGE_GROUP_BITS 0xFE00      7 special module ID values + no-modules = 0x0000 through 0x7700 base values (divisible by 0x0200)
        /// </para><para>
        /// DATA_LOG_MESSAGE_INDEX_BITS 0x01FF      Module specific message descriptors = ((message_id & DATA_LOG_MESSAGE_INDEX_BITS) - 1).
        /// </para>
        /// </param>
        /// <returns>The message text.</returns>
        public string GetMessageEnumText(UInt16 messageID)
        {
            // Inverse of GetMessageId: 0x0406 & 0x01FF = 6, minus 1 gives 5. Low bits of 0 wrap to
            // 65535, so null comes back unless a name was given that value explicitly.
            UInt16 nEnumValue = (UInt16)((messageID & DATA_LOG_MESSAGE_INDEX_BITS) - 1);

            return GetEnumText(nEnumValue);
        }

        #endregion

        #region---------- Properties ----------

        public bool AllowAll { get; set; }
        public bool AllowError { get; set; }
        public bool AllowEvent { get; set; }
        public bool AllowException { get; set; }
        public bool AllowInfo { get; set; }
        public bool AllowNone { get; set; }
        /// <summary>
        /// Builds a new list on every call, ordered by name rather than by value. Names that share
        /// a value appear more than once.
        /// </summary>
        public List<UInt16> EnumValues { get { return Enumerations.Values.ToList<UInt16>(); } }
        public UInt16 Id { get; set; }
        public UInt16 NextEnumValue { get; set; }          // start with 0 to match default
        public string Name { get { return sName; } }

        #endregion

        #region---------- Private Data ----------

        /// <summary>
        /// Module identifier.
        /// </summary>
        private String sName;

        /// <remarks>
        /// This may not be required in CSharp? Delegate functions might replace this design.<br />
        /// Since these are names of enums, using 32 character words is probably overkill.
        /// </remarks>
        /// <value>
        /// Enumeration name.  E.g. DIRECT_TEST. <br />
        /// Case specific.
        /// </value>
        private SortedList<String, UInt16> Enumerations;         // keyed by enum value name, e.g. "DIRECT_TEST"

        private const ushort DATA_LOG_MESSAGE_GROUP_BIT_OFFSET = 9;

        /// <summary>
        /// DATA_LOG_MESSAGE_GROUP_BITS 0xFE00      7 special module ID values + no-modules = 0x0000 through 0x7700 base values (divisible by 0x0200)
        /// </summary>
        private const ushort DATA_LOG_MESSAGE_GROUP_BITS = 0xFE00;

        /// <summary>
        /// DATA_LOG_MESSAGE_INDEX_BITS 0x01FF      Module specific message descriptors = ((message_id & DATA_LOG_MESSAGE_INDEX_BITS) - 1).
        /// </summary>
        private const ushort DATA_LOG_MESSAGE_INDEX_BITS = 0x01FF;

        #endregion
    }
}
