// Stand-in for the VNE cash machine self-cash API: HTTPS POST https://<ip:port>/selfcashapi, JSON whose "tipo" names the
// command (0 payment, 1 payment status, 2 delete pending payment, 3 refund, 4 refund status, 5 list pending payments),
// booleans sent as 1/0. It serves TLS with a self-signed certificate it makes at start (written to a .cer file by Run).
// A payment is pending while 10.00 is inserted per status poll, and completes once the amount is covered (change in "rest").
// Rules on the amount: ending .99 the customer stops 1.00 short (the gateway times out and the money is returned),
// .98 the customer cancels on the machine (notCompleted), .97 stops short as .99 and the machine never finishes returning
// the money (delete stays in progress). A refund pays back at most 100.00 (the change the machine holds).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Terminals
{
    public static class VneTerminal
    {
        class Payment { public string Id; public int Amount; public int Inserted; public string Status = "pending"; public bool Returning; public bool Refundable; public int RefundPolls = -1; public string CancelledBy; }

        public static void Run(string[] args)
        {
            var certificate = MakeCertificate();
            var file = args.Length > 2 ? args[2] : "vne-cert.cer";
            File.WriteAllBytes(file, certificate.Export(X509ContentType.Cert));
            using (Start(int.Parse(args[1]), certificate))
            {
                Console.WriteLine($"vne cash machine stand-in on https://127.0.0.1:{args[1]}/selfcashapi, certificate {Path.GetFullPath(file)} ({certificate.Thumbprint})");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static HttpStandIn Start(int port, X509Certificate2 certificate)
        {
            var payments = new Dictionary<string, Payment>();
            var sequence = 0;
            return new HttpStandIn(port, r =>
            {
                if (r.Method != "POST" || r.Path != "/selfcashapi")
                    return HttpStandIn.Reply(404, new { mess = 404 });
                var request = JObject.Parse(r.Body);
                var tipo = (int)request["tipo"];
                var id = (string)request["id"] ?? "";
                payments.TryGetValue(id, out var payment);
                switch (tipo)
                {
                    case 0:
                        var amount = (int?)request["importo"] ?? 0;
                        if (amount <= 0 || string.IsNullOrEmpty((string)request["opName"]))
                            return HttpStandIn.Reply(200, new { tipo, import = amount, req_status = 2, mess = amount <= 0 ? 2 : 1 });
                        payment = new Payment { Id = "VNE" + (++sequence).ToString("D6"), Amount = amount, Refundable = (int?)request["refundable"] == 1 };
                        payments[payment.Id] = payment;
                        return HttpStandIn.Reply(200, new { tipo, import = amount, req_status = 1, id = payment.Id });
                    case 1:
                        if (payment == null) return HttpStandIn.Reply(200, new { tipo, req_status = 2, id, mess = 3 });
                        if (payment.Status == "pending" && !payment.Returning)
                        {
                            var cents = payment.Amount % 100;
                            if (cents == 98) { payment.Status = "notCompleted"; payment.CancelledBy = "customer"; }
                            else
                            {
                                payment.Inserted = Math.Min(payment.Inserted + 1000, cents == 99 || cents == 97 ? Math.Max(payment.Amount - 100, 0) : int.MaxValue);
                                if (payment.Inserted >= payment.Amount) payment.Status = "completed";
                            }
                        }
                        return HttpStandIn.Reply(200, Status(tipo, payment));
                    case 2:
                        if (payment == null) return HttpStandIn.Reply(200, new { tipo, req_status = 2 });
                        if (payment.Status != "pending") return HttpStandIn.Reply(200, new { tipo, req_status = 1, payment_status = 3 });
                        if (!payment.Returning || payment.Amount % 100 == 97) { payment.Returning = true; return HttpStandIn.Reply(200, new { tipo, req_status = 1, payment_status = 2 }); }
                        payment.Status = "notCompleted";
                        payment.CancelledBy = "operator";
                        return HttpStandIn.Reply(200, new { tipo, req_status = 1, payment_status = 1 });
                    case 3:
                        if (payment == null || payment.Status != "completed" || !payment.Refundable || payment.RefundPolls >= 0)
                            return HttpStandIn.Reply(200, new { tipo, req_status = 2, mess = 3 });
                        payment.RefundPolls = 0;
                        return HttpStandIn.Reply(200, new { tipo, req_status = 1 });
                    case 4:
                        if (payment == null || payment.RefundPolls < 0) return HttpStandIn.Reply(200, new { tipo, req_status = 2, id, mess = 3 });
                        var done = payment.RefundPolls++ > 0;
                        var refunded = done ? Math.Min(payment.Amount, 10000) : payment.Amount / 2;
                        return HttpStandIn.Reply(200, new { tipo, req_status = 1, id, refund_status = done ? "completed" : "inProgress", refunded, toRefund = payment.Amount });
                    case 5:
                        var pending = payments.Values.Where(p => p.Status == "pending").Select((p, i) => new { i, p.Id }).ToDictionary(x => x.i.ToString(), x => x.Id);
                        return HttpStandIn.Reply(200, new { tipo, list_length = pending.Count, pending_list = pending });
                }
                return HttpStandIn.Reply(200, new { tipo, req_status = 2, mess = 1 });
            }, certificate);
        }

        static object Status(int tipo, Payment p)
        {
            var finished = p.Status != "pending";
            var rest = p.Status == "completed" ? p.Inserted - p.Amount : p.Status == "notCompleted" ? p.Inserted : 0;
            return new
            {
                tipo, req_status = 1, id = p.Id, payment_status = finished ? 1 : 2,
                payment_details = new { amount = p.Amount, inserted = p.Inserted, rest, status = p.Status, not_returned = 0, cancelled_by = p.CancelledBy }
            };
        }

        /// <summary>A self-signed certificate for CN=127.0.0.1 with its private key (PKCS#12 with 3DES/SHA-1, which Mono reads).</summary>
        public static X509Certificate2 MakeCertificate()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = generator.GenerateKeyPair();
            var name = new X509Name("CN=127.0.0.1");
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
            var store = new Pkcs12StoreBuilder().SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry("vne", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, "vne".ToCharArray(), new SecureRandom());
                return new X509Certificate2(pfx.ToArray(), "vne", X509KeyStorageFlags.Exportable);
            }
        }
    }
}
