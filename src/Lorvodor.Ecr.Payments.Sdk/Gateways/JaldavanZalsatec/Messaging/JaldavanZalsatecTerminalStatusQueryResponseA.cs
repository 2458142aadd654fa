namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
{
    using Attributes;
    /// <summary>
    /// Poruka StatusQ o statusu POS terminala
    /// </summary>
    public class JaldavanZalsatecTerminalStatusQueryResponseA
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; } // Fixed value 32

        [EcrField(Ordinal = 2, Length = 3, UseFieldSeparator = false)]
        public string ApplicationStatus { get; set; } // Identifies status application(process) on POS terminal

        public static class ApplicationStatuses
        {
            public const string Operational = "000"; // 000 = POS terminal is in operational mode
            public const string BlacklistDownloadInProgress = "001"; // 001 = Blacklist download is in progress
            public const string BlacklistDownloadFailed = "002"; // 002 = Blacklist download failed
        }

        [EcrField(Ordinal = 3, Length = 1, UseFieldSeparator = false)]
        public string HWStatus { get; set; } // Identifies POS terminal HW error code

        public static class HWStatuses
        {
            public const string NoError = "0"; // 0 = POS terminal executed transaction request without error
        }

        [EcrField(Ordinal = 4, Length = 12, UseFieldSeparator = false)]
        public string LastError { get; set; } // Identifies last error code

        [EcrField(Ordinal = 5, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; } // Message that is currently displayed (after POS terminal idle timeout expired ‘Welcome’ message is displayed)

        public JaldavanZalsatecTerminalStatusQueryResponseA()
        {
            Identifier = "32";
        }
    }

    public class JaldavanZalsatecTerminalStatusQueryResponseB
    {
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator =false)]
            public string Identifier { get; set; } //Fixed value 32

        [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
        public string EcrTerminalId { get; set; } // Fixed value 00

        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string SourceId { get; set; } // Fixed value 00

        [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false, PadLeft = true, LeftPaddingCharacter = '0')]
        public string SequentialNumber { get; set; } // Serial number of transaction/message

        [EcrField(Ordinal = 5, Length = 3, UseFieldSeparator = false)]
        public string ApplicationStatus { get; set; } // Identifies status application(process) on POS terminal

        [EcrField(Ordinal = 6, Length = 1, UseFieldSeparator = false)]
        public string HWStatus { get; set; } // Identifies POS terminal HW error code

        [EcrField(Ordinal = 7, Length = 12, UseFieldSeparator = false)]
        public string LastError { get; set; } // Identifies last error code

        [EcrField(Ordinal = 8, Length = 25, UseFieldSeparator = false)]
        public string DisplayMessage { get; set; } // Message that is currently displayed (after POS terminal idle timeout expired ‘Welcome’ message is displayed)

        public JaldavanZalsatecTerminalStatusQueryResponseB()
        {
            Identifier = "32";
        }
    }
}
