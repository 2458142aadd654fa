/*
 * Drives EcrDeviceManager over TCP and over a serial line against MstartTerminal, with a new
 * terminal in each test, and checks the transaction or administrative answer that each call
 * returns. Amounts are chosen by their cents, because the asserts expect the terminal to treat
 * endings .96 to .99 specially. A fresh terminal reports a card balance of 100.00, and the top-up
 * and cash-out tests build on that figure. The last two tests skip the manager and check the
 * static mapping of ECR authorisation and administrative responses to result codes and texts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ECR_API.Message;
using ECR_API.Message.P2E;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Managers.Devices;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>mStart ECR: EcrDeviceManager against the mstart stand-in terminal; ports 48000-48099, COM81-89.</summary>
    public class EcrDeviceManagerTests
    {
        private static readonly POS Pos = new POS { Id = 1, Name = "POS 1" };
        /// <summary>
        /// A fixed accounting date is handed to every call, so no result depends on the clock.
        /// </summary>
        private static readonly DateTime Today = new DateTime(2026, 5, 4);

        /// <summary>
        /// By default the cashier is "1" with password "1234".
        /// Logon_sends_cashier_and_hashed_password overrides both to test a matching and a wrong
        /// password.
        /// </summary>
        private static PaymentGatewayDeviceConfiguration Tcp(int port, string password = "1234", string cashier = "1") => new PaymentGatewayDeviceConfiguration
        {
            InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpConfiguration = new DeviceTcpConfiguration("127.0.0.1", port), Cashier = cashier, CashierPassword = password
        };

        /// <summary>
        /// The configuration goes to the constructor and again to Connect. The settings are the
        /// optional timeout and retry values (see RetrySettings).
        /// </summary>
        private static EcrDeviceManager Connect(PaymentGatewayDeviceConfiguration configuration, params PosCustomConfiguration[] settings)
        {
            var manager = new EcrDeviceManager(configuration, settings);
            manager.Connect(configuration);
            return manager;
        }

        private static PosCustomConfiguration Setting(string name, decimal value) => new PosCustomConfiguration { Name = name, DecimalValue = value };

        [Fact]
        public void Pay_over_serial_is_approved()
        {
            // Path.Combine returns its second part unchanged when that part is rooted, so on
            // Windows the first path stays the COM81 device path. The second path names an entry
            // in the temp folder.
            using (var pty = new Pty(Path.Combine(Environment.CurrentDirectory, @"\\.\COM81"), Path.Combine(Path.GetTempPath(), "mstart-com81")))
            using (MstartTerminal.Start(pty.TerminalEnd))
            using (var manager = Connect(new PaymentGatewayDeviceConfiguration { InterfaceType = PaymentGatewayInterfaceType.Serial, SerialConfiguration = new DeviceSerialConfiguration(81, false, 8, 9600, false) }))
            {
                // Terminal id 3, ECR sequence 7 and user 5 come back on the transaction, as the
                // asserts on EcrSequence and on the id tuple show.
                var sale = manager.Authorize(3, 12.50m, 7, new User { Id = 5 }, Pos, Today);

                Assert.Equal(PaymentGatewayResultCode.Success, sale.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Sale, sale.TransactionType);
                Assert.Equal(12.50m, sale.Amount);
                Assert.Null(sale.TipAmount);
                Assert.Equal("7", sale.EcrSequence);
                Assert.Equal(1, sale.TransactionNumber);
                Assert.Equal(6, sale.AuthorizationCode.Length);
                Assert.Equal("MASTERCARD Contactless", sale.CardCompanyName);
                Assert.Equal((5, 1, 3), (sale.UserId, sale.PosId, sale.TerminalId));
                Assert.EndsWith("Uspješna transakcija", sale.TransactionDisclaimer);
            }
        }

        [Fact]
        public void Pay_over_tcp_carries_the_tip_as_amount_2()
        {
            using (MstartTerminal.Start("48010"))
            using (var manager = Connect(Tcp(48010)))
            {
                // A 20.97 sale comes back with 2.10 as TipAmount while Amount stays 20.97. The
                // test name ties the tip to amount 2 of the answer.
                var sale = manager.Authorize(1, 1, 20.97m, 1, Pos, Today);

                Assert.Equal(PaymentGatewayResultCode.Success, sale.TransactionResult);
                Assert.Equal(20.97m, sale.Amount);
                Assert.Equal(2.10m, sale.TipAmount);
            }
        }

        [Fact]
        public void Pay_declined_or_cancelled_by_user()
        {
            using (MstartTerminal.Start("48011"))
            using (var manager = Connect(Tcp(48011)))
            {
                // The terminal declines 20.99 and cancels 20.98, and each call uses its own
                // sequence number.
                var declined = manager.Authorize(1, 1, 20.99m, 1, Pos, Today);
                var cancelled = manager.Authorize(1, 1, 20.98m, 2, Pos, Today);

                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.TransactionResult);
                // TransactionResultInfo has the form name|flag|VisaTicketIsoResponse:code. Here it
                // starts with a bar because the name part is empty.
                Assert.Equal("|TransactionRefused|VisaTicketIsoResponse:51", declined.TransactionResultInfo);
                Assert.EndsWith("Kartica odbijena. Nedovoljan iznos", declined.TransactionDisclaimer);
                Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.TransactionResult);
                Assert.Null(cancelled.CardId);
                Assert.StartsWith("Canceled By User", cancelled.TransactionDisclaimer);
            }
        }

        [Fact]
        public void Error_answer_is_thrown()
        {
            using (MstartTerminal.Start("48012"))
            using (var manager = Connect(Tcp(48012)))
            {
                // An amount of 0 gets an error answer. The manager throws it as an Exception with
                // the terminal's text instead of returning a transaction.
                Assert.Equal("Neispravan zahtjev", Assert.Throws<Exception>(() => manager.Authorize(1, 1, 0m, 1, Pos, Today)).Message);
            }
        }

        [Fact]
        public void Cancel_reverses_the_previous_sale_once()
        {
            using (MstartTerminal.Start("48013"))
            using (var manager = Connect(Tcp(48013)))
            {
                var sale = manager.Authorize(1, 1, 15.00m, 1, Pos, Today);
                // Both cancels name the same sale, with sequences 2 and 3. The first storno
                // returns sequence "2", negates 15.00 and links to the sale's guid; the second is
                // refused.
                var storno = manager.CancelPreviousTransaction(sale, 2, Pos, 1, Today, 1);
                var again = manager.CancelPreviousTransaction(sale, 3, Pos, 1, Today, 1);

                Assert.Equal(PaymentGatewayResultCode.Success, storno.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Storno, storno.TransactionType);
                Assert.Equal((15.00m, -15.00m), (sale.Amount, storno.Amount));
                Assert.Equal(sale.TransactionGuid, storno.LinkedTransaction);
                Assert.Equal("2", storno.EcrSequence);
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, again.TransactionResult);
                Assert.Equal("Transakcija ne postoji ili je već stornirana", again.TransactionDisclaimer);
            }
        }

        [Fact]
        public void Balance_reads_the_card_balance()
        {
            using (MstartTerminal.Start("48014"))
            using (var manager = Connect(Tcp(48014)))
            {
                var balance = manager.GetBalance(Pos, 1, 1, 1, Today);

                Assert.Equal(PaymentGatewayResultCode.Success, balance.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Balance, balance.TransactionType);
                Assert.Equal(100.00m, balance.Balance);
            }
        }

        [Fact]
        public void Top_up_adds_to_the_balance_up_to_the_limit()
        {
            using (MstartTerminal.Start("48015"))
            using (var manager = Connect(Tcp(48015)))
            {
                // A fresh terminal holds 100.00, so topping up 25.00 gives 125.00. Adding 900.00
                // more is over the limit and is refused.
                var topUp = manager.TopUp(25.00m, 1, Pos, 1, 1, Today);
                var overLimit = manager.TopUp(900.00m, 2, Pos, 1, 1, Today);

                Assert.Equal(PaymentGatewayResultCode.Success, topUp.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.TopUpAdd, topUp.TransactionType);
                Assert.Equal((25.00m, 125.00m), (topUp.Amount, topUp.Balance.Value));
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, overLimit.TransactionResult);
                Assert.EndsWith("Dosegnut limit uplate", overLimit.TransactionDisclaimer);
            }
        }

        [Fact]
        public void Cash_withdrawal_pays_out_the_balance()
        {
            using (MstartTerminal.Start("48016"))
            using (var manager = Connect(Tcp(48016)))
            {
                // The first cash-out pays out the whole 100.00 as -100.00 and leaves a balance of
                // 0, so the second finds nothing to pay and fails.
                var cashout = manager.Cashout(Pos, 1, 1, 1, Today);
                var empty = manager.Cashout(Pos, 2, 1, 1, Today);

                Assert.Equal(PaymentGatewayResultCode.Success, cashout.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Cashout, cashout.TransactionType);
                Assert.Equal((-100.00m, 0m), (cashout.Amount, cashout.Balance.Value));
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, empty.TransactionResult);
            }
        }

        [Fact]
        public void Logon_sends_cashier_and_hashed_password()
        {
            // The terminal expects cashier 7 with password tajna. Each manager connects anew, and
            // only the one with the matching password logs on.
            using (MstartTerminal.Start("48017", "7", "tajna"))
            {
                using (var manager = Connect(Tcp(48017, "tajna", "7")))
                    Assert.Equal(CommandResponseField.Success, manager.Logon(1).CommandResponse);
                using (var manager = Connect(Tcp(48017, "kriva", "7")))
                    Assert.Equal(CommandResponseField.Failure, manager.Logon(2).CommandResponse);
            }
        }

        [Fact]
        public void Reset_asks_for_a_new_logon()
        {
            using (MstartTerminal.Start("48018"))
            using (var manager = Connect(Tcp(48018)))
            {
                // After a reset, the terminal answers the next sale with LogonRequired until Logon
                // is called. The sequence numbers keep rising from 1 to 4 across these calls.
                Assert.Equal(CommandResponseField.Success, manager.ResetTerminal(1).CommandResponse);
                Assert.Equal(PaymentGatewayResultCode.LogonRequired, manager.Authorize(1, 1, 5.00m, 2, Pos, Today).TransactionResult);
                manager.Logon(3);
                Assert.Equal(PaymentGatewayResultCode.Success, manager.Authorize(1, 1, 5.00m, 4, Pos, Today).TransactionResult);
            }
        }

        /// <summary>
        /// Shared by the two retry tests: a timeout of 1, two retries and 501 between them, read by
        /// the manager under these ECR.MSTART names.
        /// </summary>
        private static readonly PosCustomConfiguration[] RetrySettings =
        {
            Setting("ECR.MSTART.TransactionTimeout", 1), Setting("ECR.MSTART.TransactionRetryCount", 2), Setting("ECR.MSTART.TransactionDelayBetweenRetries", 501)
        };

        [Fact]
        public void Lost_answer_is_fetched_with_a_retry()
        {
            using (MstartTerminal.Start("48019"))
            using (var manager = Connect(Tcp(48019), RetrySettings))
            {
                // An amount of 7.96 makes the terminal withhold its first answer. With the retry
                // settings the manager asks again and gets the approved sale with its sequence of
                // 4.
                var sale = manager.Authorize(1, 1, 7.96m, 4, Pos, Today);

                Assert.Equal(PaymentGatewayResultCode.Success, sale.TransactionResult);
                Assert.Equal(7.96m, sale.Amount);
                Assert.Equal("4", sale.EcrSequence);
            }
        }

        [Fact]
        public void Silent_terminal_fails_after_the_retries()
        {
            // The listener never calls Accept, so connections complete from the backlog but no
            // byte is ever sent back, and every attempt times out.
            var silent = new TcpListener(IPAddress.Loopback, 48020);
            silent.Start();
            try
            {
                using (var manager = Connect(Tcp(48020), RetrySettings))
                    Assert.Equal("Response timeout", Assert.Throws<Exception>(() => manager.Authorize(1, 1, 5.00m, 1, Pos, Today)).Message);
            }
            finally
            {
                // Stop runs even when the assert fails, which frees port 48020.
                silent.Stop();
            }
        }

        [Theory]
        [InlineData(TransactionFlagField.TransactionAcceptedWithAuthorisation, "00", PaymentGatewayResultCode.Success, "Transaction Accepted With Authorisation|Uspješna transakcija")]
        [InlineData(TransactionFlagField.ConcatenatedVisaTicketISOData, null, PaymentGatewayResultCode.Success, "ConcatenatedVisaTicketISOData|")]
        [InlineData(TransactionFlagField.LogonRequired, null, PaymentGatewayResultCode.LogonRequired, "LogonRequired|")]
        [InlineData(TransactionFlagField.CanceledByUser, null, PaymentGatewayResultCode.CanceledByUser, "Canceled By User|")]
        [InlineData(TransactionFlagField.CardIsExpired, "14", PaymentGatewayResultCode.AuthorizationFailed, "Card Is Expired|Nepostojeća kartica")]
        [InlineData(TransactionFlagField.TransactionRefused, "99", PaymentGatewayResultCode.AuthorizationFailed, "Transaction Refused|")]
        public void Ecr_flag_and_iso_code_map_to_result_and_message(TransactionFlagField flag, string iso, PaymentGatewayResultCode expected, string message)
        {
            // Only the flag and the ISO code vary. The transaction name and company are fixed so
            // that the expected strings can be built from them.
            var response = new AuthorisationResponse { TransactionFlag = flag, VisaTicketISOResponse = iso, TransactionName = "PRODAJA", CompanyName = "VISA" };

            var result = response.FromECRAuthorizationResponse();

            Assert.Equal(expected, result.TransactionResult);
            Assert.Equal(PaymentGatewayType.ECR, result.AuthorizationProvider);
            // Expected messages use | for line breaks. For example, CardIsExpired with 14 gives
            // "Card Is Expired" and "Nepostojeća kartica" on two lines, and TransactionResultInfo
            // "PRODAJA|CardIsExpired|VisaTicketIsoResponse:14".
            Assert.Equal(message.Replace("|", Environment.NewLine), response.GetMessageFromEcrResponse());
            Assert.Equal(result.TransactionDisclaimer, response.GetMessageFromEcrResponse());
            Assert.Equal("PRODAJA|" + flag + (iso == null ? "" : "|VisaTicketIsoResponse:" + iso), result.TransactionResultInfo);
            Assert.Equal("VISA", result.CardCompanyName);
        }

        [Fact]
        public void Administrative_answer_maps_to_result()
        {
            var logon = EcrHelper.FromECRAdministrativeResponse(new AdministrativeResponse { CommandResponse = CommandResponseField.Success }, null);
            var refused = EcrHelper.FromECRAdministrativeResponse(new AdministrativeResponse { CommandResponse = CommandResponseField.Failure }, null);
            // With no response, the error text passed in becomes TransactionResultInfo, and the
            // result is AuthorizationFailed.
            var none = EcrHelper.FromECRAdministrativeResponse(null, "Response timeout");

            Assert.Equal(PaymentGatewayResultCode.Success, logon.TransactionResult);
            Assert.EndsWith("|CommandResponse:Success", logon.TransactionResultInfo);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, refused.TransactionResult);
            Assert.Equal((PaymentGatewayResultCode.AuthorizationFailed, "Response timeout"), (none.TransactionResult, none.TransactionResultInfo));
        }
    }
}
