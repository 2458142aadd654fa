// Stand-in for the KEKS Pay web API (endpoint set by the KeksPay.Endpoint setting): POST basket, statusbasket, keksrefund,
// JSON with Unix-millisecond epochtime. A basket is processing on its first status poll, then approved.
// Rules on the amount: ending .99 denied at status, .98 refused at the basket (customer gave up). A refund needs an approved,
// not yet refunded transaction with the same bill_id.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Terminals
{
    /// <summary>
    /// Serves the basket, status and refund calls from baskets held in memory by each Start call,
    /// so they are lost when it is disposed, and it lets through any non-empty ApiKey header,
    /// unlike the real KEKS Pay service, which keeps transactions on its side and accepts only keys
    /// it has issued.
    /// </summary>
    public static class KeksTerminal
    {
        class Basket { public string BillId; public decimal Amount; public string Currency; public int Polls; public bool Approved; public bool Refunded; }

        public static void Run(string[] args)
        {
            using (Start(int.Parse(args[1])))
            {
                Console.WriteLine($"keks pay stand-in on http://127.0.0.1:{args[1]}/");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static IDisposable Start(int port)
        {
            var baskets = new Dictionary<string, Basket>();
            var sequence = 0;
            return new HttpStandIn(port, r =>
            {
                if (string.IsNullOrEmpty(r.Header("ApiKey")))
                    return HttpStandIn.Reply(401, new { exception = "ApiKey missing" });
                var request = JObject.Parse(r.Body);
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var amount = (decimal)request["amount"];
                var cents = (int)(amount * 100) % 100;
                switch (r.Path.Trim('/'))
                {
                    case "basket":
                        if (cents == 98)
                            return HttpStandIn.Reply(200, new { hash = (string)request["hash"], status_code = 1, message = "Kupac je odustao" });
                        var id = "KEKS" + (++sequence).ToString("D6");
                        baskets[id] = new Basket { BillId = (string)request["bill_id"], Amount = amount, Currency = (string)request["currency"] };
                        return HttpStandIn.Reply(200, new { hash = (string)request["hash"], transaction_id = id, status_code = 0, message = "Košarica zaprimljena" });
                    case "statusbasket":
                        if (!baskets.TryGetValue((string)request["transaction_id"] ?? "", out var basket) || basket.BillId != (string)request["bill_id"])
                            return HttpStandIn.Reply(200, new { epochtime = now, status_code = -3, message = "Transakcija nije pronađena" });
                        if (cents == 99)
                            return HttpStandIn.Reply(200, new { epochtime = now, transaction_id = (string)request["transaction_id"], status_code = 1, message = "Odbijeno" });
                        if (basket.Polls++ == 0)
                            return HttpStandIn.Reply(200, new { epochtime = now, transaction_id = (string)request["transaction_id"], status_code = -1, message = "U obradi" });
                        basket.Approved = true;
                        return HttpStandIn.Reply(200, new { epochtime = now, transaction_id = (string)request["transaction_id"], keks_id = (string)request["transaction_id"], status_code = 0, message = "Odobreno" });
                    case "keksrefund":
                        if (!baskets.TryGetValue((string)request["transaction_id"] ?? "", out var paid) || !paid.Approved || paid.Refunded || paid.BillId != (string)request["bill_id"] || paid.Amount != amount)
                            return HttpStandIn.Reply(200, new { epochtime = now, bill_id = (string)request["bill_id"], status = 1, message = "Povrat nije moguć", message_type = "error" });
                        paid.Refunded = true;
                        return HttpStandIn.Reply(200, new { epochtime = now, bill_id = paid.BillId, keks_refund_id = "R" + request["transaction_id"], amount, currency = paid.Currency, status = 0, message = "Povrat odobren", message_type = "info" });
                }
                return HttpStandIn.Reply(404, new { exception = "Not found" });
            });
        }
    }
}
