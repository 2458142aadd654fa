// Stand-in for the Handpoint Cloud REST API (base URL set by the HandpointCloud.BaseUrl setting):
//   POST transactions, GET transaction-result/{id}, GET transactions/{reference}/status.
// A started transaction is IN_PROGRESS on its first poll, then final. Rules on the amount (cents): ending 99 declined,
// 98 cancelled by the customer, 97 never finishes (the gateway's response timeout). Tip: the first offered percentage.
// A saleReversal is authorised once for an authorised sale of the same amount, else declined.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Terminals
{
    public static class HandpointTerminal
    {
        public static void Run(string[] args)
        {
            using (Start(int.Parse(args[1])))
            {
                Console.WriteLine($"handpoint cloud stand-in on http://127.0.0.1:{args[1]}/");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static IDisposable Start(int port)
        {
            var results = new Dictionary<string, JObject>();
            var polls = new Dictionary<string, int>();
            var sequence = 0;
            return new HttpStandIn(port, r =>
            {
                // Any non-empty ApiKeyCloud value is accepted in this stub, while the Handpoint
                // Cloud API rejects keys it does not know.
                if (string.IsNullOrEmpty(r.Header("ApiKeyCloud")))
                    return HttpStandIn.Reply(401, new { error = "ApiKeyCloud header missing" });
                var path = r.Path.Trim('/').Split('/');
                if (r.Method == "POST" && path[0] == "transactions")
                {
                    var request = JObject.Parse(r.Body);
                    var id = "TR" + (++sequence).ToString("D6");
                    results[id] = Complete(request, results.Values, sequence);
                    polls[id] = 0;
                    return HttpStandIn.Reply(202, new { statusMessage = "Accepted", transactionResultId = id, transactionReference = (string)request["transactionReference"] });
                }
                if (r.Method == "GET" && path[0] == "transaction-result" && results.TryGetValue(path[1], out var result))
                {
                    var amount = (int)result["requestedAmount"];
                    if (polls[path[1]]++ == 0 || amount % 100 == 97)
                        return HttpStandIn.Reply(200, new { finStatus = "IN_PROGRESS", transactionReference = (string)result["transactionReference"] });
                    return HttpStandIn.Reply(200, result);
                }
                if (r.Method == "GET" && path[0] == "transactions" && path.Length == 3)
                {
                    var status = results.Values.LastOrDefault(t => (string)t["transactionReference"] == path[1]);
                    return status == null ? HttpStandIn.Reply(404, new { error = "Transaction not found" }) : HttpStandIn.Reply(200, status);
                }
                return HttpStandIn.Reply(404, new { error = "Not found" });
            });
        }

        static JObject Complete(JObject request, IEnumerable<JObject> earlier, int sequence)
        {
            var amount = int.Parse((string)request["amount"]);
            var reversal = (string)request["operation"] == "saleReversal";
            var tip = 0;
            var percents = request["tipConfiguration"]?["tipPercentages"] as JArray;
            if (!reversal && percents != null && percents.Count > 0)
                tip = amount * (int)percents[0] / 100;
            string status = "AUTHORISED", message = "Approved", error = null;
            if (reversal)
            {
                var original = earlier.FirstOrDefault(t => (string)t["transactionID"] == (string)request["originalTransactionId"]);
                if (original == null || (string)original["finStatus"] != "AUTHORISED" || (string)original["type"] != "SALE" || (bool?)original["reversed"] == true || (int)original["totalAmount"] != amount)
                { status = "DECLINED"; message = "Declined"; error = "Original transaction not found or not reversible"; }
                else
                    original["reversed"] = true;
            }
            else if (amount % 100 == 99) { status = "DECLINED"; message = "Declined by issuer"; error = "Not honoured"; }
            else if (amount % 100 == 98) { status = "CANCELLED"; message = "Cancelled by customer"; }
            var id = Guid.NewGuid().ToString();
            var code = status == "AUTHORISED" ? (100000 + sequence).ToString() : null;
            var text = $"{(reversal ? "VOID SALE" : "SALE")} {(amount + tip) / 100m:0.00} {request["currency"]} {status}";
            return JObject.FromObject(new
            {
                aid = "A0000000031010", authorisationCode = code, cardSchemeName = "VISA", cardEntryType = "ICC", currency = (string)request["currency"],
                customerReceipt = "CUSTOMER COPY\n" + text, merchantReceipt = "MERCHANT COPY\n" + text, errorMessage = error, expiryDateMMYY = "1229",
                finStatus = status, maskedCardNumber = "************0119", mid = "MID0001", tid = (string)request["serial_number"], paymentScenario = "CHIPCONTACTLESS",
                verificationMethod = "NOT_REQUIRED", tenderType = "CREDIT", statusMessage = message, type = reversal ? "VOID_SALE" : "SALE",
                requestedAmount = amount, tipAmount = tip, totalAmount = amount + tip, transactionID = id, originalEFTTransactionID = (string)request["originalTransactionId"],
                transactionReference = (string)request["transactionReference"], efttimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), rrn = sequence.ToString("D12")
            });
        }
    }
}
