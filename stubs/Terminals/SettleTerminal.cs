// Stand-in for the Settle merchant API v1 (base URL passed to SettleWebService as apiUrl): POST shortlink/, POST payment_request/,
// PUT payment_request/{id}/ (ABORT, CAPTURE, REFUND), GET payment_request/{id}/outcome/.
// Every request must carry X-Auka-Merchant, X-Auka-User or X-Auka-Integrator, X-Auka-Timestamp, X-Auka-Content-Digest
// (SHA256 of the body) and Authorization "RSA-SHA256 <signature>" over METHOD|URL|sorted X-AUKA headers, checked with the
// PEM public key given at start; otherwise 401. A payment request is PENDING (status_code 1003) on its first outcome poll,
// then AUTH (status_code 2000); an amount ending .99 is REJECTED (status_code 4019) by the customer instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Terminals
{
    /// <summary>
    /// Start reads the PEM public key once and keeps a shortlink set, a payment-request table and
    /// one counter for the handler. Shortlink and payment-request ids therefore count up from a
    /// single shared sequence. Every request passes Authenticate before any routing. Run serves the
    /// port in args[1] with the key file named in args[2].
    /// </summary>
    public static class SettleTerminal
    {
        class Request { public string Id; public long Amount; public string PosTid; public string Status = "PENDING"; public int Polls; public long Captured; public long Refunded; }

        public static void Run(string[] args)
        {
            using (Start(int.Parse(args[1]), File.ReadAllText(args[2])))
            {
                Console.WriteLine($"settle stand-in on http://127.0.0.1:{args[1]}/merchant/v1/");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static IDisposable Start(int port, string publicKeyPem)
        {
            var publicKey = (AsymmetricKeyParameter)new PemReader(new StringReader(publicKeyPem)).ReadObject();
            var shortlinks = new HashSet<string>();
            var requests = new Dictionary<string, Request>();
            var sequence = 0;
            return new HttpStandIn(port, r =>
            {
                var error = Authenticate(r, publicKey);
                if (error != null)
                    return HttpStandIn.Reply(401, new { error_code = "AUTHENTICATION_FAILED", error_description = error });
                var path = r.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).SkipWhile(p => p != "v1").Skip(1).ToArray();
                var body = string.IsNullOrEmpty(r.Body) || r.Body == "null" ? new JObject() : JObject.Parse(r.Body);
                if (r.Method == "POST" && path.SequenceEqual(new[] { "shortlink" }))
                {
                    var id = "sl" + (++sequence).ToString("D6");
                    shortlinks.Add(id);
                    return HttpStandIn.Reply(201, new { id });
                }
                if (r.Method == "POST" && path.SequenceEqual(new[] { "payment_request" }))
                {
                    var customer = ((string)body["customer"] ?? "").Split(':').Last();
                    if ((string)body["action"] != "SALE" || !shortlinks.Contains(customer))
                        return HttpStandIn.Reply(400, new { error_code = "INVALID_REQUEST", error_description = "Unknown shortlink or action" });
                    var request = new Request { Id = "pr" + (++sequence).ToString("D6"), Amount = (long)body["amount"], PosTid = (string)body["pos_tid"] };
                    requests[request.Id] = request;
                    return HttpStandIn.Reply(201, new { id = request.Id });
                }
                if (path.Length >= 2 && path[0] == "payment_request" && requests.TryGetValue(path[1], out var pr))
                {
                    if (r.Method == "GET" && path.Length == 3 && path[2] == "outcome")
                    {
                        if (pr.Status == "PENDING" && pr.Polls++ > 0)
                            pr.Status = pr.Amount % 100 == 99 ? "REJECTED" : "AUTH";
                        var code = pr.Status == "PENDING" ? 1003 : pr.Status == "REJECTED" ? 4019 : 2000;
                        return HttpStandIn.Reply(200, new { status = pr.Status, status_code = code, amount = pr.Amount, pos_tid = pr.PosTid, captures = pr.Captured, refunds = pr.Refunded });
                    }
                    if (r.Method == "PUT")
                    {
                        var action = (string)body["action"];
                        var amount = (long?)body["amount"] ?? 0;
                        if (action == "ABORT" && pr.Status == "PENDING") pr.Status = "ABORTED";
                        else if (action == "CAPTURE" && pr.Status == "AUTH" && amount <= pr.Amount) { pr.Status = "FULFILLED"; pr.Captured = amount; }
                        else if (action == "REFUND" && pr.Status == "FULFILLED" && pr.Refunded + amount <= pr.Captured) pr.Refunded += amount;
                        else return HttpStandIn.Reply(409, new { error_code = "INVALID_STATE", error_description = $"{action} not allowed in {pr.Status}" });
                        return HttpStandIn.Reply(200, new { id = pr.Id });
                    }
                }
                return HttpStandIn.Reply(404, new { error_code = "NOT_FOUND" });
            });
        }

        static string Authenticate(HttpRequestData r, AsymmetricKeyParameter publicKey)
        {
            var auka = r.Headers.Keys.Where(k => k.ToUpper().StartsWith("X-AUKA")).OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (r.Header("X-Auka-Merchant") == null || (r.Header("X-Auka-User") ?? r.Header("X-Auka-Integrator")) == null || r.Header("X-Auka-Timestamp") == null)
                return "X-Auka headers missing";
            using (var sha = SHA256.Create())
                if (r.Header("X-Auka-Content-Digest") != "SHA256=" + Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(r.Body ?? ""))))
                    return "Content digest does not match the body";
            var authorization = r.Header("Authorization") ?? "";
            if (!authorization.StartsWith("RSA-SHA256 "))
                return "Authorization missing";
            var signed = $"{r.Method}|http://{r.Header("Host")}{r.Path}|" + string.Join("&", auka.Select(k => $"{k.ToUpper()}={r.Headers[k]}"));
            var verifier = SignerUtilities.GetSigner("SHA256WITHRSA");
            verifier.Init(false, publicKey);
            var data = Encoding.UTF8.GetBytes(signed);
            verifier.BlockUpdate(data, 0, data.Length);
            try
            {
                return verifier.VerifySignature(Convert.FromBase64String(authorization.Substring(11))) ? null : "Signature does not verify";
            }
            catch (FormatException)
            {
                return "Signature is not base64";
            }
        }
    }
}
