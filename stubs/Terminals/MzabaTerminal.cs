// Stand-in for the Student m-Zaba service (API URL passed to StudentMZabaServiceClient, e.g. http://127.0.0.1:PORT/api):
// POST auth (form-urlencoded client credentials, answers a bearer token), POST invoice, GET invoice/{guid}, DELETE invoice/{guid}.
// Credentials: the client id and secret given at start (default pos / secret), else 401. An invoice is in_process on its first
// two polls, then paid; UkupniIznosZaPlatiti ending .99 is rejected. Only an invoice still in_process can be deleted (204, then cancelled).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Terminals
{
    public static class MzabaTerminal
    {
        class Invoice { public string Guid; public string Amount; public int Polls; public string Status = "in_process"; }

        public static void Run(string[] args)
        {
            using (Start(int.Parse(args[1]), args.Length > 2 ? args[2] : "pos", args.Length > 3 ? args[3] : "secret"))
            {
                Console.WriteLine($"student m-zaba stand-in on http://127.0.0.1:{args[1]}/api");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static IDisposable Start(int port, string clientId = "pos", string clientSecret = "secret")
        {
            var tokens = new HashSet<string>();
            var invoices = new Dictionary<string, Invoice>();
            return new HttpStandIn(port, r =>
            {
                var path = r.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                if (r.Method == "POST" && path.SequenceEqual(new[] { "auth" }))
                {
                    var form = r.Body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
                    if (!form.TryGetValue("grant_type", out var grant) || grant != "client_credentials" || form["client_id"] != clientId || form["client_secret"] != clientSecret)
                        return HttpStandIn.Reply(401, new { error = "invalid_client" });
                    var token = Guid.NewGuid().ToString("N");
                    tokens.Add(token);
                    return HttpStandIn.Reply(200, new { access_token = token, token_type = "Bearer", expires_in = 3600 });
                }
                if (!tokens.Contains((r.Header("Authorization") ?? "").Replace("Bearer ", "")))
                    return HttpStandIn.Reply(401, new { status = new { code = 401, message = "Unauthorized" } });
                if (r.Method == "POST" && path.SequenceEqual(new[] { "invoice" }))
                {
                    var body = JObject.Parse(r.Body);
                    var invoice = new Invoice { Guid = Guid.NewGuid().ToString(), Amount = (string)body["UkupniIznosZaPlatiti"] ?? "" };
                    invoices[invoice.Guid] = invoice;
                    return HttpStandIn.Reply(201, new { invoice_guid = invoice.Guid, status = new { code = 0, message = $"Račun {body["BrRacuna"]} zaprimljen" } });
                }
                if (path.Length == 2 && path[0] == "invoice")
                {
                    if (!invoices.TryGetValue(path[1], out var invoice))
                        return HttpStandIn.Reply(404, new { status = new { code = 404, message = "Račun nije pronađen" } });
                    if (r.Method == "DELETE")
                    {
                        if (invoice.Status != "in_process")
                            return HttpStandIn.Reply(409, new { status = new { code = 409, message = $"Račun je {invoice.Status}" } });
                        invoice.Status = "cancelled";
                        return HttpStandIn.Reply(204, null);
                    }
                    if (invoice.Status == "in_process" && ++invoice.Polls > 2)
                        invoice.Status = invoice.Amount.EndsWith(".99") ? "rejected" : "paid";
                    return HttpStandIn.Reply(200, new { invoice_status = invoice.Status, status = new { code = 0, message = invoice.Status } });
                }
                return HttpStandIn.Reply(404, new { status = new { code = 404, message = "Not found" } });
            });
        }
    }
}
