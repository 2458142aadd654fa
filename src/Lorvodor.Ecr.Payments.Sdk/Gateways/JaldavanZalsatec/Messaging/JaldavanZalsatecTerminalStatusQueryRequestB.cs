namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
{
    using Attributes;
    /// <summary>
    /// Za upit statusa POS terminala šalje se poruka TSQ
    /// </summary>
    public class JaldavanZalsatecTerminalStatusQueryRequestB
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; } // Fixed value 30

        [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
        public string EcrTerminalId { get; set; } // Fixed value 00

        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string SourceId { get; set; } // Fixed value 00

        [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false, PadLeft = true,LeftPaddingCharacter ='0')]
        public string SequentialNumber { get; set; } // Serial number of transaction/message

        [EcrField(Ordinal = 5, Length = 6, UseFieldSeparator = false)]
        public string QueriedStatusTypeId { get; set; } // Fixed value 01

        [EcrField(Ordinal = 6, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; } // Message that will be displayed on the POS terminal status display

        public JaldavanZalsatecTerminalStatusQueryRequestB()
        {
            Identifier = "30";
            QueriedStatusTypeId = "01";
            EcrTerminalId = "00";
            SourceId = "00";
        }
    }
}
