/*
 * Checks the slips ComSlipBuilderAdapter builds for several gateway types by flattening the JSON
 * print document into one string per command. Sale gives a successful sale with a fixed date,
 * device T1 and terminal 7. Each test sets the fields its builder reads, such as SlipText,
 * CardExtraInfo or ExtraInfo, and then asserts on the lines. Merchant and copy slips are chosen
 * through Slip's parameters. The Nexgo test calls its builder directly and serializes the returned
 * document so it can use the same flattening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models.Printing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class SlipTests
    {
        /// <summary>The slip of a transaction as the POS gets it through ComSlipBuilderAdapter, one string a print command.</summary>
        public static List<string> Slip(PaymentGatewayType type, PaymentGatewayTransaction transaction, bool merchant = false, bool copy = false, string country = "HR", params PosCustomConfiguration[] configs)
        {
            // Row length is 40 characters. When no configs are given, params makes
            // PosCustomConfigurations an empty array.
            var response = new ComSlipBuilderAdapter(type, country, false).BuildSlip(new BuildSlipRequest
            {
                PaymentGatewayTransaction = transaction,
                RowLength = 40,
                IsCopy = copy,
                SlipRecipientType = merchant ? SlipRecipientType.Merchant : SlipRecipientType.Customer,
                PosCustomConfigurations = configs
            });
            Assert.True(response.Success, response.ErrorMessage);
            // PrintDocument is JSON text here and is parsed before flattening.
            return Lines(JObject.Parse(response.PrintDocument));
        }

        public static List<string> Lines(JObject printDocument)
        {
            // A dash row becomes "---". Any other command becomes all of its string-valued
            // properties, in JSON order, joined by single spaces. Numbers, booleans and nested
            // values are dropped.
            return printDocument["Commands"].Select(c => (int)c["PrintDocumentComandType"] == (int)PrintDocumentCommandType.AddDashRow ? "---"
                : string.Join(" ", c.Children<JProperty>().Where(p => p.Value.Type == JTokenType.String).Select(p => (string)p.Value))).ToList();
        }

        static PaymentGatewayTransaction Sale(decimal amount) => new PaymentGatewayTransaction
        {
            TransactionType = PaymentGatewayTransactionType.Sale,
            TransactionResult = PaymentGatewayResultCode.Success,
            Amount = amount,
            AccountingDate = new DateTime(2026, 12, 10),
            DateTime = new DateTime(2026, 12, 10, 18, 30, 0),
            PaymentGatewayDeviceId = "T1",
            TerminalId = 7
        };

        [Fact]
        public void Test_slip_shows_title_split_tip_and_copy_mark()
        {
            var sale = Sale(12.50m);
            sale.TipAmount = 2.50m;

            var lines = Slip(PaymentGatewayType.Test, sale, copy: true);

            Assert.Contains("SALE", lines);
            Assert.Contains("SLIP COPY", lines);
            // BILL is the amount less the tip: 12.50 − 2.50 = 10.00. The full 12.50 is the line
            // that follows "AMOUNT:".
            Assert.Contains("BILL 10.00 EUR", lines);
            Assert.Contains("TIP 2.50 EUR", lines);
            Assert.Equal("12.50 EUR", lines[lines.IndexOf("AMOUNT:") + 1]);
        }

        [Fact]
        public void Amount_currency_follows_country_and_accounting_date()
        {
            var sale = Sale(5m);
            // An earlier accounting date in HR prints HRK, while the default Sale date prints EUR;
            // country FBIH prints BAM.
            sale.AccountingDate = new DateTime(2022, 6, 1);

            Assert.Contains("5.00 HRK", Slip(PaymentGatewayType.Test, sale));
            Assert.Contains("5.00 BAM", Slip(PaymentGatewayType.Test, Sale(5m), country: "FBIH"));
        }

        [Fact]
        public void Storno_title()
        {
            var storno = Sale(-5m);
            storno.TransactionType = PaymentGatewayTransactionType.Storno;

            Assert.Contains("Cancellation - Authorization info", Slip(PaymentGatewayType.Test, storno));
        }

        [Fact]
        public void Generic_offline_cashless_balance_prints_the_ledger_table()
        {
            var balance = Sale(0);
            balance.TransactionType = PaymentGatewayTransactionType.Balance;
            balance.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
            balance.Balance = 40m;
            // Entries are separated by ';' and fields by ','. The asserts read the fields as day,
            // hour, minute, amount in cents and ECR id. So 9,8,5,1250,3 prints as 9., 08:05, 3,
            // 12.50, and an amount of -400 prints as -4.00.
            balance.CardExtraInfo = "9,8,5,1250,3;10,14,30,-400,4";

            var response = new ComSlipBuilderAdapter(PaymentGatewayType.LORVODOREpayOfflineCashless, "HR", false).BuildSlip(new BuildSlipRequest { PaymentGatewayTransaction = balance, RowLength = 40, PosCustomConfigurations = new PosCustomConfiguration[0] });
            // Single fails the test if the document holds no table or more than one.
            var table = JObject.Parse(response.PrintDocument)["Commands"].Single(c => (int)c["PrintDocumentComandType"] == (int)PrintDocumentCommandType.AddTable);

            Assert.Equal(new[] { "Datum", "Vrijeme", "Ecr Id", "Iznos" }, table["Columns"].Select(c => (string)c["Text"]));
            Assert.Equal(new[] { "9.", "08:05", "3", "12.50" }, table["Rows"][0]["Cells"].Select(c => (string)c));
            Assert.Equal(new[] { "10.", "14:30", "4", "-4.00" }, table["Rows"][1]["Cells"].Select(c => (string)c));
        }

        [Fact]
        public void Cashlogy_slip_carries_reference_and_change_text()
        {
            var sale = Sale(10m);
            // Cashlogy prints the SlipText it is given line by line, split at the newlines,
            // together with a reference line built from TransactionGuid.
            sale.SlipText = "Uplaćeno / Amount charged:\n20.00 EUR\nVraćen ostatak / Amount returned:\n10.00 EUR";

            var lines = Slip(PaymentGatewayType.Cashlogy, sale);

            Assert.Contains($"Ref:{sale.TransactionGuid}", lines);
            Assert.Contains("Vraćen ostatak / Amount returned:", lines);
            Assert.Contains("10.00 EUR", lines);
        }

        [Fact]
        public void Six_slip_prints_terminal_text_and_no_footer_in_Slovenia()
        {
            var sale = Sale(10m);
            sale.TransactionResultInfo = "APPROVED";
            sale.SlipText = "VISA\r\n****1111";
            // With SmartCard as the data source, the HR slip carries the PIN line; with country
            // SLO the same sale prints without it.
            sale.CardDataSource = PaymentGatewayCardDataSource.SmartCard;

            var lines = Slip(PaymentGatewayType.SIX, sale);
            Assert.Contains("APPROVED", lines);
            // Device id T1 and terminal number 7 from Sale end up on one line.
            Assert.Contains("TID: T1 Terminal: 7", lines);
            Assert.Contains("****1111", lines);
            Assert.Contains("Transaction is authorized by PIN", lines);

            Assert.DoesNotContain("Transaction is authorized by PIN", Slip(PaymentGatewayType.SIX, sale, country: "SLO"));
        }

        [Fact]
        public void Six_v2_prints_the_merchant_text_on_the_merchant_slip()
        {
            var sale = Sale(10m);
            sale.SlipText = "CUSTOMER RECEIPT";
            sale.MerchantSlipText = "MERCHANT RECEIPT";

            Assert.Contains("CUSTOMER RECEIPT", Slip(PaymentGatewayType.SixPaymentsV2, sale));
            // The merchant slip prints MerchantSlipText in place of SlipText.
            var merchant = Slip(PaymentGatewayType.SixPaymentsV2, sale, merchant: true);
            Assert.Contains("MERCHANT RECEIPT", merchant);
            Assert.DoesNotContain("CUSTOMER RECEIPT", merchant);
        }

        [Fact]
        public void M2Pay_slip_prints_disclaimer_and_signature_line()
        {
            var sale = Sale(10m);
            sale.TransactionDisclaimer = "APPROVED 00";
            sale.SlipText = "M2PAY RECEIPT";
            // RequiresSignature adds the signature line taken from the printing resources.
            sale.RequiresSignature = true;

            var lines = Slip(PaymentGatewayType.M2PAY, sale);

            Assert.Contains("APPROVED 00", lines);
            Assert.Contains("M2PAY RECEIPT", lines);
            Assert.Contains(Resources.Printing.PaymentGatewayTransactionRequiredSignature3, lines);
        }

        [Fact]
        public void Settle_slip_prints_ids_amount_and_charge_line()
        {
            var sale = Sale(8m);
            sale.TransactionId = "settle-tx-1";
            sale.TransactionNumberString = "SHORT1";
            sale.TransactionDisclaimer = "OK";

            var lines = Slip(PaymentGatewayType.SETTLE, sale);

            // The label is followed by a colon and two spaces before the id.
            Assert.Contains(Resources.PaymentGatewayTransaction.TransactionID + ":  settle-tx-1", lines);
            Assert.Contains("8.00 EUR", lines);
            Assert.Contains(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount, lines);
        }

        [Fact]
        public void Pbz_slip_prints_the_terminal_record()
        {
            var sale = Sale(33m);
            sale.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            // PBZ_SLIP slips read the terminal record from CardExtraInfo as JSON. The masked PAN
            // gets (CL) for a contactless sale, and RRN and approval number share one line.
            sale.CardExtraInfo = JsonConvert.SerializeObject(new { HeaderLine1 = "PBZ SHOP", TerminalId = "PBZT1", PAN = "****5555", CardName = "MAESTRO", ApprovalNumber = "778899", RRN = "123456789012", InvoiceNumber = "000042", TransactionDate = "101226", TransactionTime = "183000" });

            var lines = Slip(PaymentGatewayType.PBZ_SLIP, sale);

            Assert.Contains("PBZ SHOP", lines);
            Assert.Contains("****5555(CL)", lines);
            Assert.Contains(lines, l => l.Contains("RRN: 123456789012") && l.Contains("778899"));
        }

        [Fact]
        public void Student_mzaba_slip_names_the_invoice_status()
        {
            var sale = Sale(3m);
            // invoice_status is read from ExtraInfo JSON. "paid" prints PLAĆENO, and "canceled"
            // together with CanceledByUser prints NAPLATA OTKAZANA.
            sale.ExtraInfo = "{\"invoice_status\":\"paid\"}";
            Assert.Contains("PLAĆENO", Slip(PaymentGatewayType.StudentMZaba, sale));

            sale.ExtraInfo = "{\"invoice_status\":\"canceled\"}";
            sale.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
            Assert.Contains("NAPLATA OTKAZANA", Slip(PaymentGatewayType.StudentMZaba, sale));
        }

        [Fact]
        public void Wordline_merchant_slip_prints_only_the_merchant_receipt_targets()
        {
            var sale = Sale(15m);
            // receiptTargets lists, for each recipient, which parts of the receipt JSON to print.
            // The client lists shopInfo and the merchant lists nothing, so the shop name shows
            // only on the customer slip.
            sale.CardExtraInfo = JsonConvert.SerializeObject(new
            {
                receipt = new
                {
                    json = new
                    {
                        shopInfo = new { name = "LORVODOR CAFE", city = "Zagreb" },
                        receiptTargets = new { client = new { items = new[] { "shopInfo" } }, merchant = new { items = new string[0] } }
                    }
                }
            });

            Assert.Contains("LORVODOR CAFE", Slip(PaymentGatewayType.WordlineTapOnMobile, sale));
            Assert.DoesNotContain("LORVODOR CAFE", Slip(PaymentGatewayType.WordlineTapOnMobile, sale, merchant: true));
        }

        [Fact]
        public void M2Pay_softpos_slip_reads_the_slip_of_its_recipient()
        {
            var sale = Sale(20m);
            // Both receipts are JSON: SlipText is read for the customer and MerchantSlipText for
            // the merchant. paymentType and maskedPan print together on one line.
            sale.SlipText = "{\"merchantHeaders\":[\"LORVODOR BAR\"],\"currency\":\"EUR\",\"tid\":\"TID77\",\"paymentType\":\"VISA\",\"maskedPan\":\"****4242\"}";
            sale.MerchantSlipText = "{\"merchantHeaders\":[\"MERCHANT COPY\"],\"currency\":\"EUR\",\"tid\":\"TID77\"}";

            var lines = Slip(PaymentGatewayType.M2PaySoftPOS, sale);
            Assert.Contains("LORVODOR BAR", lines);
            Assert.Contains("Total amount 20.00 EUR", lines);
            Assert.Contains("VISA ****4242", lines);
            Assert.Contains("MERCHANT COPY", Slip(PaymentGatewayType.M2PaySoftPOS, sale, merchant: true));
        }

        [Fact]
        public void Lorvodor_softpos_slip_prints_terminal_and_card()
        {
            var sale = Sale(9m);
            sale.CardCompanyName = "VISA";
            // TerminalId 7 shows as "Terminal Name 7", and EncryptedPAN is printed as given at the
            // start of a line.
            sale.EncryptedPAN = "****9999";

            var lines = Slip(PaymentGatewayType.LorvodorSoftPOS, sale);

            Assert.Contains("Terminal Name 7", lines);
            Assert.Contains("VISA", lines);
            Assert.Contains(lines, l => l.StartsWith("****9999"));
        }

        [Fact]
        public void Vivapay_slip_is_built_by_its_own_builder()
        {
            var sale = Sale(12.50m);
            // TransactionNumberString is printed as the order code.
            sale.TransactionNumberString = "ORDER-9";

            Assert.Contains("Order Code: ORDER-9", Slip(PaymentGatewayType.VivaPay, sale));
        }

        [Fact]
        public void Nexgo_slip_prints_terminal_and_card()
        {
            var sale = Sale(9m);
            sale.CardCompanyName = "MAESTRO";

            // Bypasses ComSlipBuilderAdapter. The transaction is mapped with ComMapper.MapToModel
            // into the request type of the Messaging namespace, with "POS" and a row length of 40.
            var response = new Printing.Slips.LorvodorNexgoSlipBuilder("HR", false).BuildSlip(new Messaging.BuildSlipRequest(Com.Mapping.ComMapper.MapToModel(sale), "POS", 40));

            Assert.True(response.Success, response.ErrorMessage);
            // Here PrintDocument is an object rather than JSON text, so JObject.FromObject
            // serializes it before Lines flattens it.
            var lines = Lines(JObject.FromObject(response.PrintDocument));
            Assert.Contains("MAESTRO", lines);
            Assert.Contains(lines, l => l.Contains("T1"));
        }
    }
}
