/*
 * Exercises StudentMZabaServiceClient against a local MzabaTerminal served over HTTP on a fixed
 * port. Each test builds clients from a terminal id, base URL, credentials and language. It starts
 * invoices with StartTransaction, then polls, reads or deletes them by the returned InvoiceGuid.
 * The two tests use different ports, so their terminals and invoices stay apart.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Models;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class StudentMZabaTests
    {
        /// <summary>
        /// Builds an invoice whose number and payable amount change per call. The amount travels as
        /// a string such as "3.40", and the subsidy is fixed at "2.00".
        /// </summary>
        static SaveInvoiceRequest Invoice(int number, string amount) =>
            new SaveInvoiceRequest { BrRacuna = number, UstanovaNaziv = "Studentski centar", RestoranNaziv = "Menza 1", UkupniIznosZaPlatiti = amount, UkupniIznosSubvencije = "2.00" };

        [Fact]
        public void Authenticates_creates_invoice_and_polls_until_paid()
        {
            using (MzabaTerminal.Start(45050))
            {
                // The last two constructor arguments are (5, 20) here, and with those, polling
                // invoice 101 ends in the paid status.
                var client = new StudentMZabaServiceClient("T-45050", "http://127.0.0.1:45050/api", "pos", "secret", "HR", null, 5, 20);

                var created = client.StartTransaction(Invoice(101, "3.40"));
                Assert.False(created.Failed, created.ErrorMessage);
                Assert.Equal(201, created.HttpCode);

                var status = client.PollInvoiceStatus(created.Result.InvoiceGuid);
                Assert.False(status.Failed, status.ErrorMessage);
                Assert.Equal("paid", status.Result.InvoiceStatus);
            }
        }

        [Fact]
        public void Cancel_rejection_poll_timeout_and_wrong_credentials()
        {
            using (MzabaTerminal.Start(45051))
            {
                var client = new StudentMZabaServiceClient("T-45051", "http://127.0.0.1:45051/api", "pos", "secret", "HR", null, 1, 600);

                // Deleting an invoice cancels it, so GetInvoice then reports cancelled and a
                // second delete of the same invoice is expected to fail.
                var cancelled = client.StartTransaction(Invoice(102, "4.00")).Result.InvoiceGuid;
                Assert.False(client.DeleteInvoice(cancelled).Failed);
                Assert.Equal("cancelled", client.GetInvoice(cancelled).Result.InvoiceStatus);
                Assert.True(client.DeleteInvoice(cancelled).Failed);

                var slow = client.StartTransaction(Invoice(103, "4.00")).Result.InvoiceGuid;
                // With the (1, 600) client, polling invoice 103 yields a null result instead of a
                // final status.
                Assert.Null(client.PollInvoiceStatus(slow).Result);

                var fast = new StudentMZabaServiceClient("T-45051", "http://127.0.0.1:45051/api", "pos", "secret", "HR", null, 5, 20);
                // A second client with (5, 20) polls invoice 104, for 4.99, through to the
                // rejected status.
                Assert.Equal("rejected", fast.PollInvoiceStatus(fast.StartTransaction(Invoice(104, "4.99")).Result.InvoiceGuid).Result.InvoiceStatus);

                // Both the terminal id and the secret differ here, and StartTransaction reports
                // the failure through Failed and ErrorMessage instead of throwing.
                var stranger = new StudentMZabaServiceClient("T-45051-X", "http://127.0.0.1:45051/api", "pos", "wrong", "HR", null, 5, 20);
                var refused = stranger.StartTransaction(Invoice(105, "1.00"));
                Assert.True(refused.Failed);
                Assert.Equal("Token retrieval failed", refused.ErrorMessage);
            }
        }
    }
}
