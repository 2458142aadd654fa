// Stand-in for a ZABA Verifone card terminal speaking its ECR protocol 3.23 on a serial line (gateway ZabaVerifone):
// dotnet run --project stubs/Terminals -- zaba <COM number>
// Request: FS-ended fields TransactionType (1 payment, 6 reversal), TransactionAmount (cents), conditional field, ECRID,
// card details, ECRTransactionId (sequence number on a payment, terminal transaction number on a reversal), terminal
// commands, version. Answer: one result frame of 18 FS-ended fields, RC 10 approved; its texts use the terminal's code
// page for Croatian letters (e.g. 203 for Č). Rules: amount ending .99 declined (RC 05, "ODBIJENO: PREKORAČEN LIMIT"),
// .98 cancelled by the user (RC 72); a reversal echoes the transaction number it reverses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Terminals
{
    public class ZabaTerminal : StxEtxLine
    {
        private static readonly Dictionary<char, char> CodePage = new Dictionary<char, char>
        {
            ['Č'] = (char)203, ['č'] = (char)191, ['Ć'] = (char)176, ['ć'] = (char)168, ['Đ'] = (char)212,
            ['đ'] = (char)211, ['Š'] = (char)224, ['š'] = (char)225, ['Ž'] = (char)198, ['ž'] = (char)199
        };

        private int _lastNumber;

        public ZabaTerminal() : base(Encoding.GetEncoding("iso-8859-1")) { }

        public static void Run(string[] args) => new ZabaTerminal().RunUntilKilled(args);

        public static IDisposable Start(int comPort) => new ZabaTerminal().Listen(comPort);

        protected override IEnumerable<string> Answer(string request)
        {
            var fields = request.Split(FS);
            var type = fields[0];
            var amount = fields[1];
            var rc = Cents(amount) == "99" ? "05" : Cents(amount) == "98" ? "72" : "10";
            var number = type == "6" ? fields[5] : (++_lastNumber).ToString("D6");
            var denyText = rc == "05" ? "ODBIJENO: PREKORAČEN LIMIT" : rc == "72" ? "PREKINUO KORISNIK" : "";
            yield return string.Join("", new[]
            {
                "4111********1111", "VI=VISA", "2812", "C@", amount, number, "", DateTime.Now.ToString("yyMMddHHmm"),
                rc == "10" ? "Z" + number.Substring(1) : "", rc, "ZV000055", "MID000000000055", new string(denyText.Select(c => CodePage.TryGetValue(c, out var b) ? b : c).ToArray()),
                "9F0607A0000000031010", "", type + ";" + fields[3], "ZV" + number + "0000", ""
            }.Select(f => f + FS));
        }
    }
}
