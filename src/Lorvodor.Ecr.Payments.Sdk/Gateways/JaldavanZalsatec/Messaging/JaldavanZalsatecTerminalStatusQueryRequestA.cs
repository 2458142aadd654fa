using System;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
{
    /// <summary>
    /// This is the status query "30". Its fixed-width layout is 2 + 6 + 2 + 2 + 25 = 37 characters,
    /// with no separators.
    /// </summary>
    public class JaldavanZalsatecTerminalStatusQueryRequestA
    {
        /// <summary>
        /// Maximum length of Identifier is 2 Bytes, value “30”
        /// </summary>
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public String Identifier { get; set; }

        /// <summary>
        /// Maximum length of QueriedStatusTypeId is 6 Bytes, value “01”
        /// </summary>
        [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
        public String QueriedStatusTypeId { get; set; }

        /// <summary>
        /// Reserved field for protocol future usage, default ‘00’
        /// </summary>
        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string Reserved1 { get; set; }

        /// <summary>
        /// Reserved field for protocol future usage, default ‘00’
        /// </summary>
        [EcrField(Ordinal = 4, Length = 2, UseFieldSeparator = false)]
        public string Reserved2 { get; set; }

        /// <summary>
        /// Display message. If the length of this is 16, the controller is expected to display the message 
        /// for 4 seconds (invalid transac- tion) else if the length is 25, the display messages for 5 seconds.
        /// </summary>
        [EcrField(Ordinal = 5, Length = 25, UseFieldSeparator = false)]
        public String DisplayMessage { get; set; }

        public JaldavanZalsatecTerminalStatusQueryRequestA()
        {
            Identifier = "30";
            // "01" fills only two of the six characters declared for this field, and no padding
            // option is set for it.
            QueriedStatusTypeId = "01";
            // Both reserved fields default to "00", and each occupies its full 2-character width.
            Reserved1 = "00";
            Reserved2 = "00";
        }
    }
}
