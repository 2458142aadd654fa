// Stand-in for a Jaldavan Zalsatec card terminal speaking the EFT 1.0 ECR protocol (gateway JaldavanZalsatec v1) on a
// serial line: dotnet run --project stubs/Terminals -- jaldavan <COM number>
// Request "00": 00 TerminalID SourceID Seq(4) Type(2: 01 sale, 10 storno) PrinterFlag CashierID(2), then FS-ended fields
// TransactionNumber, TransactionAmount1 (cents), ... AmountCurrency .... Answer: hold "20" (25-char message), then result
// "10" echoing sequence, type and amount, or error "22". Rules: amount ending .99 declined (flag 03), .98 cancelled by the
// user (flag 50); a storno of a transaction number this terminal has not approved (or already reversed) gets error 22.
using System;
using System.Collections.Generic;
using System.Text;

namespace Terminals
{
    public class JaldavanTerminal : StxEtxLine
    {
        private readonly HashSet<string> _approved = new HashSet<string>();
        private int _lastNumber;

        public JaldavanTerminal() : base(Encoding.GetEncoding("iso-8859-2")) { }

        public static void Run(string[] args) => new JaldavanTerminal().RunUntilKilled(args);

        public static IDisposable Start(int comPort) => new JaldavanTerminal().Listen(comPort);

        protected override IEnumerable<string> Answer(string request)
        {
            var seq = request.Substring(6, 4);
            var type = request.Substring(10, 2);
            var fields = request.Substring(15).Split(FS);
            var number = fields[0];
            var amount = fields[1];
            var header = "0000" + seq;

            yield return "20" + header + "UMETNITE KARTICU".PadRight(25);
            if (type == "10" && !_approved.Contains(number))
            {
                yield return "22" + header + "TRANSAKCIJA NE POSTOJI".PadRight(25);
                yield break;
            }
            yield return "20" + header + "AUTORIZACIJA U TIJEKU".PadRight(25);

            var flag = Cents(amount) == "99" ? "03" : Cents(amount) == "98" ? "50" : "01";
            if (type == "01")
                number = (++_lastNumber).ToString("D6");
            if (flag == "01" && type == "01") _approved.Add(number);
            if (flag == "01" && type == "10") _approved.Remove(number);
            var message = flag == "01" ? "ODOBRENO" : flag == "03" ? "ODBIJENO" : "PREKINUTO OD KORISNIKA";
            var now = DateTime.Now;
            yield return "10" + header + type + flag + number.PadLeft(6, '0') + "0001" + now.ToString("yyMMdd") + now.ToString("HHmmss") + FS
                + string.Join(FS.ToString(), new[]
                {
                    "", amount, "", "+2", fields[4], "C", "************0119", "2812", "", "",
                    "1", flag == "01" ? "A" + number : "", "", "JZ000051", "MID000000000051", "VISA", type == "01" ? "PRODAJA" : "STORNO", "EUR",
                    "LORVODOR TEST", "ILICA 1, ZAGREB", "", "HVALA", message, "", flag == "01" ? "00" : "05",
                    "0000000000", "E800", "", "00", "", "A0000000031010", "VISA DEBIT", "0", "420300", "0011",
                    "", "", "", ""
                }) + FS;
        }
    }
}
