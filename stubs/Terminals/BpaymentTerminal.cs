// Stand-in for a B-Payment card terminal speaking its ECR protocol on a serial line (gateway BPayment):
// dotnet run --project stubs/Terminals -- bpayment <COM number>
// Request "00" (led by two STX): 00 TerminalID SourceID Seq(4) Type(2: 01 sale, 10 storno) PrinterFlag CashierID(2), then
// TransactionNumber FS, TransactionAmount1 (cents) FS FS, AmountExponent FS, AmountCurrency FS FS FS FS, .... Answer:
// extended hold "25" (message FS code FS), hold "20" (25-char message), then result "10" echoing sequence, type and amount,
// user cancel "24" or extended error "26". Rules: amount ending .99 declined (flag 03), .98 cancelled by the user (24);
// .97 line noise: the first frame of that sequence number is NAKed, the repeat is answered; a storno of a transaction
// number this terminal has not approved (or already reversed) gets extended error 26 code 17 (transaction not found).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Terminals
{
    public class BpaymentTerminal : StxEtxLine
    {
        private const string IdentifierExtension = "000000";
        private readonly HashSet<string> _approved = new HashSet<string>();
        private readonly HashSet<string> _refused = new HashSet<string>();
        private int _lastNumber;

        public BpaymentTerminal() : base(Encoding.GetEncoding("iso-8859-2")) { }

        public static void Run(string[] args) => new BpaymentTerminal().RunUntilKilled(args);

        public static IDisposable Start(int comPort) => new BpaymentTerminal().Listen(comPort);

        protected override bool Refuse(string request) => Cents(request.Substring(15).Split(FS)[1]) == "97" && _refused.Add(request.Substring(6, 4));

        protected override IEnumerable<string> Answer(string request)
        {
            var seq = request.Substring(6, 4);
            var type = request.Substring(10, 2);
            var fields = request.Substring(15).Split(FS);
            var number = fields[0];
            var amount = fields[1];

            yield return "25" + IdentifierExtension + "Umetnite karticu" + FS + "51" + FS;
            if (type == "10" && !_approved.Contains(number))
            {
                yield return "26" + IdentifierExtension + "Transakcija ne postoji" + FS + "17" + FS;
                yield break;
            }
            yield return "20" + IdentifierExtension + "Obrada u tijeku".PadRight(25);
            if (Cents(amount) == "98")
            {
                yield return "24" + IdentifierExtension + "Prekinuto od korisnika".PadRight(25);
                yield break;
            }

            var flag = Cents(amount) == "99" ? "03" : "01";
            if (type == "01")
                number = (++_lastNumber).ToString("D6");
            if (flag == "01" && type == "01") _approved.Add(number);
            if (flag == "01" && type == "10") _approved.Remove(number);
            var now = DateTime.Now;
            string F(int count) => new string(FS, count);
            yield return "10" + "00" + "00" + seq + type + flag + number.PadLeft(6, '0') + "0001" + now.ToString("yyMMdd") + now.ToString("HHmmss") + F(1)
                + amount + F(2) + "2" + F(1) + fields[4] + F(1) + "C" + F(1) + "************0127" + F(1) + "2812" + F(3)
                + (flag == "01" ? "B" + number : "") + F(1) + "BP000053" + F(1) + "MID000000000053" + F(1) + "MASTERCARD" + F(7)
                + (flag == "01" ? "Transakcija odobrena" : "Transakcija odbijena") + F(2) + now.ToString("yyMMddHHmmss") + F(1)
                + "9F0607A0000000041010" + "9F120A4D415354455243415244" + "950500000080009F3403420300" + "9F2608A1B2C3D4E5F60718" + F(1)
                + string.Join("", new[]
                {
                    "1", "", "1", "", flag == "01" ? "000" : "005", flag == "01" ? "ODOBRENO" : "ODBIJENO", "", "", "", "",
                    "BP" + seq + number, "1", "", "", "", "", "", ""
                }.Select(f => f + FS));
        }
    }
}
