/*
 * Runs SettleWebService against a SettleTerminal HTTP listener on a local port, with request
 * signing checked against RSA keys made fresh for each test. The client gets the private key pair
 * as PEM and the listener gets only the public key, so a client built with any other key pair is
 * refused. The two tests use different ports.
 */
using System;
using System.IO;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Settle.Helpers;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class SettleTests
    {
        /// <summary>
        /// Serializes any BouncyCastle key object to PEM text. The PEM writer's inner writer is
        /// flushed before the text is read, so no buffered part is missing.
        /// </summary>
        static string Pem(object key)
        {
            var text = new StringWriter();
            var writer = new PemWriter(text);
            writer.WriteObject(key);
            writer.Writer.Flush();
            return text.ToString();
        }

        static AsymmetricCipherKeyPair KeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            // 1024-bit RSA keys from a fresh SecureRandom, so each call yields a new key pair.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Points the client at the given local port under /merchant/v1/ and hands it the private
        /// key PEM to sign with.
        /// </summary>
        static SettleWebService Client(int port, AsymmetricCipherKeyPair keys) =>
            new SettleWebService("pos-user", "merchant-1", Pem(keys), "POS-7", false, null, "HR", true, $"http://127.0.0.1:{port}/merchant/v1/");

        [Fact]
        public void Shortlink_sale_outcome_capture_and_refund_are_signed_and_accepted()
        {
            var keys = KeyPair();
            using (SettleTerminal.Start(45040, Pem(keys.Public)))
            {
                var settle = Client(45040, keys);

                var shortlink = settle.CreateShortLink().id;
                var sale = settle.PaymentRequest("T-100", 12.50m, shortlink, "Račun 100").id;
                // Outcome is given up to five seconds here; the waiting case below shows that a
                // shorter wait returns a pending status code instead.
                var outcome = settle.Outcome(sale, TimeSpan.FromSeconds(5));

                Assert.Equal("AUTH", outcome.status);
                // Amounts come back in minor units: 12.50 becomes 1250.
                Assert.Equal(1250, outcome.amount);
                Assert.Equal("T-100", outcome.pos_tid);
                Assert.Equal(sale, settle.PaymentRequestCapture(sale, "T-100", 12.50m, shortlink).id);
                Assert.Equal("FULFILLED", settle.Outcome(sale).status);
                Assert.Equal(sale, settle.Refund(sale, "T-100", 12.50m, shortlink).id);
                // Once the full 12.50 has been refunded, a refund of even 0.01 more throws
                // Exception.
                Assert.Throws<Exception>(() => settle.Refund(sale, "T-100", 0.01m, shortlink));
            }
        }

        [Fact]
        public void Rejected_pending_timeout_abort_and_foreign_key()
        {
            var keys = KeyPair();
            using (SettleTerminal.Start(45041, Pem(keys.Public)))
            {
                var settle = Client(45041, keys);
                var shortlink = settle.CreateShortLink().id;

                var rejected = settle.PaymentRequest("T-1", 9.99m, shortlink).id;
                var outcome = settle.Outcome(rejected, TimeSpan.FromSeconds(5));
                Assert.Equal("REJECTED", outcome.status);
                Assert.True(outcome.HasStatusCode(4019));

                var waiting = settle.PaymentRequest("T-2", 5.00m, shortlink).id;
                // With only 200 ms to wait, the payment is still open and the outcome carries
                // status code 1003 rather than a final status.
                Assert.True(settle.Outcome(waiting, TimeSpan.FromMilliseconds(200)).HasStatusCode(1003));
                settle.AbortPaymentRequest(waiting, "T-2", 5.00m, shortlink);
                Assert.Equal("ABORTED", settle.Outcome(waiting).status);

                // A client that signs with a fresh key pair the listener never received is turned
                // away with 401 in the exception message.
                var stranger = Client(45041, KeyPair());
                Assert.Contains("401", Assert.Throws<Exception>(() => stranger.CreateShortLink()).Message);
            }
        }
    }
}
