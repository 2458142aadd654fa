/*
 * Drives the HTTP payment services from the command line in three ways. Gateway goes through
 * ComPaymentGatewayAdapter like Program.Run, but sends an order with one item and can accept a
 * server certificate by file. Settle calls SettleWebService directly: it generates an RSA key
 * pair, then creates a shortlink and payment request, waits for the outcome and captures on AUTH.
 * MZaba posts an invoice through StudentMZabaServiceClient and then deletes it or polls it. Settle
 * and MZaba record their result through Save in last-transaction.json, the file the cancel and
 * refund paths read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Settle.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Models;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

// The HTTP payment services (HandpointCloud, KEKS, VnePaymentMachine, Settle, Student m-Zaba), as the POS uses them:
//   PosExample http <HandpointCloud|KEKS|VnePaymentMachine> <pay|cancel> [amount] [HOST:PORT] [cashier=X] [password=API-KEY] [tip=JSON] [trust=CERT.cer] [Key=Value ...]
//     a card/cash payment or its reversal through ComPaymentGatewayAdapter with the device's cashier/API key, an order with one item,
//     the tip offer and, for the VNE machine at HOST:PORT, trust in its certificate file; pay saves last-transaction.json.
//   PosExample settle keygen | settle <pay|abort> <amount> <API URL> | settle refund <API URL>   (SettleWebService, key settle-private.pem;
//     the shortlink is kept in the saved transaction's ExtraInfo for the refund)
//   PosExample mzaba <pay|cancel> <amount> <API URL> [client=ID] [secret=SECRET]              (StudentMZabaServiceClient)
// Each payment writes last-transaction.json for: PosExample slip <type> last-transaction.json [merchant] [copy]
static class HttpServices
{
    /// <summary>
    /// Main routes here when args[0] is one of these words. Run's default branch treats anything
    /// that is not http or settle as mzaba.
    /// </summary>
    public static readonly string[] Commands = { "http", "settle", "mzaba" };
    /// <summary>
    /// Same file name that Program and Ecr use, so all subcommands read and write one shared file
    /// in the working directory.
    /// </summary>
    const string LastTransactionFile = "last-transaction.json";

    public static int Run(string[] args)
    {
        var settings = Program.Settings(args);
        // plain keeps args[0] but drops Key=Value words. So in Gateway plain[1] is the type,
        // plain[2] the operation and plain[3] the amount.
        var plain = args.Where(a => !a.Contains("=")).ToArray();
        switch (plain[0])
        {
            case "http": return Gateway(plain, settings);
            case "settle": return Settle(plain);
            default: return MZaba(plain, settings);
        }
    }

    static int Gateway(string[] plain, System.Collections.Generic.Dictionary<string, string> settings)
    {
        // Parsed case-insensitively; an unknown name throws ArgumentException before anything is
        // sent.
        var type = (PaymentGatewayType)Enum.Parse(typeof(PaymentGatewayType), plain[1], true);
        if (settings.TryGetValue("trust", out var trusted))
        {
            var certificate = new X509Certificate2(trusted);
            // ServicePointManager's callback is process-wide and stays set for the rest of the
            // run. It accepts a certificate with no policy errors, or one whose SHA-1 hash string
            // equals that of the given file.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => e == System.Net.Security.SslPolicyErrors.None || c.GetCertHashString() == certificate.GetCertHashString();
        }
        // These keys shape the request itself and are kept out of the custom configurations.
        // country is not listed, so here it becomes a configuration.
        var reserved = new[] { "cashier", "password", "tip", "trust" };
        var configs = settings.Where(s => !reserved.Contains(s.Key)).Select(s => decimal.TryParse(s.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? new PosCustomConfiguration { Name = s.Key, DecimalValue = d } : new PosCustomConfiguration { Name = s.Key, StringValue = s.Value }).ToArray();
        var host = plain.Skip(3).FirstOrDefault(a => a.Contains(":"));
        var device = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = type, DeviceId = "PAX-1", TerminalId = 1, Cashier = settings.TryGetValue("cashier", out var ca) ? ca : null,
            CashierPassword = settings.TryGetValue("password", out var pw) ? pw : null, InterfaceType = host != null ? PaymentGatewayInterfaceType.Tcp : PaymentGatewayInterfaceType.DLL, TcpDeviceIpAddress = host };
        var pos = new POS { Id = 1, Name = "POS 1" };
        var adapter = new ComPaymentGatewayAdapter();
        // Always bound to "HR", whatever settings hold.
        adapter.SetPaymentGateway(type, "HR", false);
        object response;
        PaymentGatewayTransaction transaction;
        if (plain[2] == "pay")
        {
            // The amount must be plain[3] and parse as an invariant decimal, e.g. "12.50". The
            // single order item totals the full amount, so the item total and the authorized
            // amount are equal.
            var amount = decimal.Parse(plain[3], System.Globalization.CultureInfo.InvariantCulture);
            var pay = adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = 1, POS = pos,
                User = new User { Id = 1, Name = "Cashier" }, ExtraInfo = new PaymentGatewayExtraInfo { LorvodorEpayTipConfiguration = settings.TryGetValue("tip", out var tip) ? tip : null },
                Order = new Order { PaymentMethod = new PaymentMethod { Id = 1, Name = type.ToString() }, OrderItems = new[] { new OrderItem { Quantity = 1, Total = amount, Product = new Product { Id = 1, Name = "Artikl" } } } } });
            transaction = pay.PaymentGatewayTransaction; response = pay;
        }
        else
        {
            // EcrSequentialNumber is fixed at 1 for pay and 2 for cancel. cancel needs
            // last-transaction.json from an earlier pay, or File.ReadAllText throws.
            var cancel = adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = 2, POS = pos, UserId = 1,
                Transaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText(LastTransactionFile)) });
            transaction = cancel.PaymentGatewayTransaction; response = cancel;
        }
        Program.PrintResponse(adapter, response);
        // A pay overwrites last-transaction.json, but a cancel writes last-cancel.json, so the
        // saved sale stays available. Nothing is written when the response carries no transaction.
        if (transaction != null) File.WriteAllText(plain[2] == "pay" ? LastTransactionFile : "last-cancel.json", JsonConvert.SerializeObject(transaction));
        return 0;
    }

    static int Settle(string[] plain)
    {
        if (plain[1] == "keygen")
        {
            // Makes a 2048-bit RSA pair. SettleWebService later loads the private PEM, and the
            // public PEM is written beside it.
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = generator.GenerateKeyPair();
            File.WriteAllText("settle-private.pem", Pem(keys));
            File.WriteAllText("settle-public.pem", Pem(keys.Public));
            Console.WriteLine("wrote settle-private.pem and settle-public.pem");
            return 0;
        }
        // The API URL is always the last plain word, after the amount when one is given.
        var url = plain.Last();
        // Everything except the private key text and the URL is a fixed sample value.
        // settle-private.pem must already exist, so keygen has to run first.
        var settle = new SettleWebService("pos-user", "merchant-1", File.ReadAllText("settle-private.pem"), "POS-1", false,
            (level, message, data, ex) => Console.WriteLine($"log {level}: {message}"), "HR", true, url);
        if (plain[1] == "refund")
        {
            // Reads the sale as Save stored it: TransactionId is the payment request id,
            // TransactionNumberString the POS transaction id, and ExtraInfo the shortlink.
            var last = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText(LastTransactionFile));
            Console.WriteLine("refund: " + JsonConvert.SerializeObject(settle.Refund(last.TransactionId, last.TransactionNumberString, last.Amount, last.ExtraInfo)));
            Console.WriteLine("outcome: " + JsonConvert.SerializeObject(settle.Outcome(last.TransactionId)));
            return 0;
        }
        var amount = decimal.Parse(plain[2], System.Globalization.CultureInfo.InvariantCulture);
        // POS transaction id from the clock, e.g. 14:05:09 gives "T-140509", so two runs in the
        // same second produce the same id.
        var posTid = "T-" + DateTime.Now.ToString("HHmmss");
        // A new shortlink is made for each payment and passed to every later request call for it.
        var shortlink = settle.CreateShortLink().id;
        var id = settle.PaymentRequest(posTid, amount, shortlink, "Račun " + posTid).id;
        Console.WriteLine($"shortlink: {shortlink}, payment request: {id}");
        // abort does not return early: it still waits for the outcome, captures on AUTH, and saves
        // the result either way.
        if (plain[1] == "abort")
            Console.WriteLine("abort: " + JsonConvert.SerializeObject(settle.AbortPaymentRequest(id, posTid, amount, shortlink)));
        var outcome = settle.Outcome(id, TimeSpan.FromSeconds(10));
        Console.WriteLine("outcome: " + JsonConvert.SerializeObject(outcome));
        // Only the status "AUTH" counts as approved and triggers capture. Any other status is
        // saved as AuthorizationFailed.
        var approved = outcome.status == "AUTH";
        if (approved)
            Console.WriteLine("capture: " + JsonConvert.SerializeObject(settle.PaymentRequestCapture(id, posTid, amount, shortlink)));
        Save(PaymentGatewayType.SETTLE, amount, approved, id, posTid, outcome.status, shortlink);
        return 0;
    }

    static int MZaba(string[] plain, System.Collections.Generic.Dictionary<string, string> settings)
    {
        var amount = decimal.Parse(plain[2], System.Globalization.CultureInfo.InvariantCulture);
        // plain[3] is the API URL. client and secret default to "pos" and "secret" when not given.
        var client = new StudentMZabaServiceClient("POS-1", plain[3], settings.TryGetValue("client", out var id) ? id : "pos", settings.TryGetValue("secret", out var secret) ? secret : "secret", "HR",
            (level, message, data, ex) => Console.WriteLine($"log {level}: {message}"), 30, 250);
        // The invoice number is whole seconds since midnight, e.g. 10:00:00 gives 36000, so
        // numbers repeat daily and collide within one second.
        var number = (int)(DateTime.Now.TimeOfDay.TotalSeconds);
        var created = client.StartTransaction(new SaveInvoiceRequest { BrRacuna = number, UstanovaNaziv = "Studentski centar", RestoranNaziv = "Menza", BlagajnaNaziv = "Blagajna 1",
            DatumVrijemeRacuna = DateTime.Now.ToString("s"), UkupniIznosZaPlatiti = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), UkupniIznosSubvencije = "0.00" });
        Console.WriteLine("invoice: " + JsonConvert.SerializeObject(created));
        // A failed create prints the reply and returns 1 without saving anything.
        if (created.Failed) return 1;
        // cancel deletes the created invoice and reads it back to show its status. Nothing is
        // saved on this path.
        if (plain[1] == "cancel")
        {
            Console.WriteLine("delete: " + JsonConvert.SerializeObject(client.DeleteInvoice(created.Result.InvoiceGuid)));
            Console.WriteLine("invoice status: " + JsonConvert.SerializeObject(client.GetInvoice(created.Result.InvoiceGuid)));
            return 0;
        }
        var status = client.PollInvoiceStatus(created.Result.InvoiceGuid);
        Console.WriteLine("invoice status: " + JsonConvert.SerializeObject(status));
        // Only InvoiceStatus "paid" marks success, and a null Result reads as not paid with a null
        // status. The GUID becomes TransactionId, the number becomes TransactionNumberString, and
        // the full status JSON goes into ExtraInfo.
        Save(PaymentGatewayType.StudentMZaba, amount, status.Result?.InvoiceStatus == "paid", created.Result.InvoiceGuid, number.ToString(), status.Result?.InvoiceStatus, JsonConvert.SerializeObject(status.Result));
        return 0;
    }

    /// <summary>
    /// Writes a minimal Sale record (terminal and POS id 1, currency EUR) in the same shape adapter
    /// transactions take, so slip and refund can read it. TransactionDisclaimer is the status
    /// upper-cased, or null when the status is null.
    /// </summary>
    static void Save(PaymentGatewayType type, decimal amount, bool success, string id, string number, string status, string extraInfo)
    {
        File.WriteAllText(LastTransactionFile, JsonConvert.SerializeObject(new PaymentGatewayTransaction
        {
            AccountingDate = DateTime.Now, Amount = amount, AuthorizationProvider = type, TransactionType = PaymentGatewayTransactionType.Sale, TerminalId = 1, PosId = 1,
            TransactionResult = success ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed, TransactionId = id, TransactionNumberString = number,
            TransactionResultInfo = status, TransactionDisclaimer = status?.ToUpper(), ExtraInfo = extraInfo, Currency = "EUR"
        }));
        Console.WriteLine("saved " + LastTransactionFile);
    }

    static string Pem(object key)
    {
        // PemWriter writes into this StringWriter. Flushing its inner writer before ToString
        // ensures any buffered text is included.
        var text = new StringWriter();
        var writer = new PemWriter(text);
        writer.WriteObject(key);
        writer.Writer.Flush();
        return text.ToString();
    }
}
