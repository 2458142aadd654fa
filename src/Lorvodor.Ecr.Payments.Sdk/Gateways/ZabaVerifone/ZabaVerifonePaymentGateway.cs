/*
 * Drives a ZABA Verifone card terminal over a serial port for sales and reversals. The public
 * Authorize validates the sequential number and the device configuration, then hands off to a
 * private Authorize. That method opens a ZabaVerifoneSerialDevice, sends a type "1" request and
 * maps the reply into a PaymentGatewayTransaction. CancelTransaction does the same inline with a
 * type "6" request for the original transaction. Both read the Zaba.DisableLRCVerification custom
 * setting to configure the device, dispose the device when done, and turn any exception into a
 * response with Success false and the exception message.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone
{
    public class ZabaVerifonePaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType
        {
            get
            {
                return PaymentGatewayType.ZabaVerifone;
            }
        }

        public ZabaVerifonePaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) { }


        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            // The request is attached up front, so it is echoed back even when an exception cuts
            // the method short.
            AuthorizeResponse res = new AuthorizeResponse()
            {
                Request = request
            };
            try
            {
                LogInformation("ZabaVerifone.Authorize");
                ValidateRequest(request);
                var pos = request.POS;
                var saveOrderResult = new SaveOrderResult();
                var authorizeAmount = request.AuthorizeAmount;
                var posCustomConfigurations = request.PosCustomConfigurations;
                var order = request.Order;
                int currentSequentialNumber = request.EcrSequentialNumber;


                var configuration = request.DeviceConfiguration;
                // Checked before the device is touched. The Croatian message says no ECR device is
                // attached to the terminal; it surfaces as ErrorMessage through the general catch.
                if (configuration == null)
                {
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");
                }

                // A port that will not open does not throw here: the private Authorize returns a
                // transaction marked AuthorizationFailed, and that code flows into the result
                // below. authorizeAmount.Value throws InvalidOperationException when no amount is
                // set, which also ends in the general catch.
                var transaction = Authorize(authorizeAmount.Value, pos, request.User.Id, request.EcrSequentialNumber, request.AccountingDate, configuration, posCustomConfigurations, request.ExtraInfo);
                saveOrderResult.PaymentGatewayResultCode = (int)transaction.TransactionResult;


                res.PaymentGatewayTransaction = transaction;
                // The request's number is echoed back unchanged; nothing in this class calls
                // GetNextSequentialNumber.
                res.CurrentEcrSequentialNumber = currentSequentialNumber;
                res.SaveOrderResult = saveOrderResult;
                // Success depends on saveOrderResult.Failed, read after the terminal's result code
                // has been copied into it.
                res.Success = !saveOrderResult.Failed;
            }
            catch (EcrSdkException e)
            {
                res.Success = false;
                res.ErrorMessage = e.Message;
                // Passing an Exception binds this call to the LogError(string, Exception)
                // overload, so e reaches the logger as its exception argument rather than as the
                // log object.
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                res.Success = false;
                res.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            return res;
        }

        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            CancelTransactionResponse res = new CancelTransactionResponse()
            {
                Request = request
            };
            try
            {
                ValidateRequest(request);
                int currentSequentialNumber = request.EcrSequentialNumber;

                var configuration = request.DeviceConfiguration;
                var posCustomConfigurations = request.PosCustomConfigurations;
                var accountingDay = DateTime.Now;
                // The setting counts as enabled only when it exists, has a decimal value and that
                // value is above zero. For example, 1 disables verification, while 0 or no value
                // leaves it on.
                var disableLRCVerification = posCustomConfigurations.FirstOrDefault(x => x.Name == "Zaba.DisableLRCVerification");
                bool isDisabledLRCVeification = false;

                var accountingDate = request.AccountingDate;

                var trx = request.Transaction;

                if (disableLRCVerification != null)
                {
                    if (disableLRCVerification.DecimalValue.HasValue)
                        isDisabledLRCVeification = disableLRCVerification.DecimalValue.Value > 0;
                }

                PaymentGatewayTransaction transaction = null;
                #region Transaction

                // The using block disposes the device on every path out, including thrown
                // exceptions.
                using (var zabaDevice = new ZabaVerifoneSerialDevice(configuration.SerialConfiguration.ComPort, isDisabledLRCVeification, Logger))
                {
                    try
                    {
                        zabaDevice.Open();
                    }
                    catch (Exception ex)
                    {
                        LogError("ZabaVerifone.CancelTransaction.OpenPort ERROR: {0}", ex.ToString());

                        // The open failure becomes a failed transaction instead of being rethrown.
                        // Because transaction is then no longer null, sending below is skipped.
                        transaction = new PaymentGatewayTransaction()
                        {
                            AuthorizationProvider = PaymentGatewayType.ZabaVerifone,
                            TerminalId = configuration.TerminalId,
                            TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                            TransactionDisclaimer = ex.Message,
                            TransactionResultInfo = ex.ToString(),
                            TransactionType = PaymentGatewayTransactionType.Sale,
                            PaymentGatewayDeviceId = configuration.DeviceId,
                            Amount = trx.Amount * -1m,
                            UserId = request.UserId,
                            AccountingDate = accountingDate,
                            DateTime = DateTime.Now,
                            PosId = request.POS.Id,

                        };

                    }

                    if (transaction == null)
                    {
                        string errorMsg;
                        // Reversal request: type "6", the amount in whole cents truncated toward
                        // zero (25.50 becomes "2550", 12.345 becomes "1234"), and the original
                        // transaction's number. No ECRID is sent.
                        var response = zabaDevice.SendRequest(new ZabaVerifoneRequest()
                        {
                            TransactionType = "6",
                            TransactionAmount = ((int)(trx.Amount * 100m)).ToString(),
                            ECRTransactionId = trx.TransactionNumberString
                        }, out errorMsg);

                        // A null response becomes an EcrSdkException carrying the errorMsg the
                        // device returned.
                        if (response == null)
                        {
                            throw new EcrSdkException(errorMsg);
                        }

                        // The cast throws InvalidCastException if the device returns some other
                        // type. The mapped fields are then overwritten to mark a reversal, linked
                        // to the original by TransactionGuid, with the amount negated (25.50
                        // becomes -25.50).
                        transaction = ((IZabaVerifoneResponse)response).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId, Logger);
                        transaction.TransactionType = PaymentGatewayTransactionType.Storno;
                        transaction.PaymentGatewayDeviceId = configuration.DeviceId;
                        transaction.LinkedTransaction = trx.TransactionGuid;
                        transaction.Amount = trx.Amount * -1m;
                        transaction.UserId = request.UserId;
                        transaction.AccountingDate = accountingDate;
                    }

                }

                #endregion

                res.PaymentGatewayTransaction = transaction;
                res.CurrentEcrSequentialNumber = currentSequentialNumber;
                // Success is true whenever no exception was thrown, even when the port failed to
                // open. Callers must read TransactionResult on the returned transaction to learn
                // the outcome.
                res.Success = true;

            }
            catch (EcrSdkException e)
            {
                res.Success = false;
                res.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                res.Success = false;
                res.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            return res;
        }

        /// <summary>
        /// Perform authorization
        /// </summary>
        PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentialNumber, DateTime accountingDate, PaymentGatewayDeviceConfiguration configuration, IEnumerable<PosCustomConfiguration> customConfigurations, PaymentGatewayExtraInfo extraInfo = null)
        {
            // Same enabling rule as in CancelTransaction. A null customConfigurations throws
            // ArgumentNullException, which the public Authorize catches.
            var disableLRCVerification = customConfigurations.FirstOrDefault(x => x.Name == "Zaba.DisableLRCVerification");
            bool isDisabledLRCVeification = false;

            if (disableLRCVerification != null && disableLRCVerification.DecimalValue.HasValue)
            {
                if (disableLRCVerification.DecimalValue.HasValue)
                    isDisabledLRCVeification = disableLRCVerification.DecimalValue.Value > 0;
            }


            using (var zabaDevice = new ZabaVerifoneSerialDevice(configuration.SerialConfiguration.ComPort, isDisabledLRCVeification, Logger))
            {
                try
                {
                    zabaDevice.Open();
                }
                catch (Exception ex)
                {
                    LogInformation("ZabaVerifone.Authorize.OpenPort ERROR: {0}", ex.ToString());

                    // Returning from inside the using still disposes the device. The failed
                    // transaction keeps the requested amount, user and accounting date.
                    return new PaymentGatewayTransaction()
                    {
                        AuthorizationProvider = PaymentGatewayType.ZabaVerifone,
                        TerminalId = configuration.TerminalId,
                        TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                        TransactionDisclaimer = ex.Message,
                        TransactionResultInfo = ex.ToString(),
                        TransactionType = PaymentGatewayTransactionType.Sale,
                        PaymentGatewayDeviceId = configuration.DeviceId,
                        Amount = amount,
                        UserId = UserID,
                        AccountingDate = accountingDate,
                        DateTime = DateTime.Now,
                        PosId = pos.Id

                    };
                }

                DateTime accountingDay = DateTime.Now;
                #region Transaction
                string errorMsg = null;
                object response = null;
                // Sale request: ECRID carries the terminal id, and ECRTransactionId carries the
                // sequential number as plain decimal text. The amount is in whole cents, truncated
                // toward zero; for example, 10.999 gives 1099.9, sent as "1099".
                var zabaRequest = new ZabaVerifoneRequest()
                {
                    TransactionType = "1",
                    ECRID = configuration.TerminalId.ToString(),
                    ECRTransactionId = string.Format("{0}", sequentialNumber),
                    TransactionAmount = ((int)(amount * 100m)).ToString()
                };
                // Any exception while sending is logged and replaced by an EcrSdkException. Its
                // Croatian message tells the cashier to compare the last transaction on the
                // register with the one on the POS terminal, and the original exception is not
                // attached.
                try
                {
                    response = zabaDevice.SendRequest(zabaRequest, out errorMsg);
                }
                catch (Exception ex)
                {
                    LogInformation(String.Format("Error: {0}", ex.ToString()));
                    throw new EcrSdkException("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                }
                // Unlike a thrown exception, a null response passes the device's own errorMsg
                // through as the message.
                if (response == null)
                {
                    throw new EcrSdkException(errorMsg);
                }

                // The response supplies the initial fields. Type, device id, amount, user and
                // accounting date are then set from this call's arguments, overriding whatever the
                // mapping produced.
                var transaction = ((IZabaVerifoneResponse)response).ToPaymentGatewayTransaction(pos, configuration.TerminalId, Logger);
                transaction.TransactionType = PaymentGatewayTransactionType.Sale;
                transaction.PaymentGatewayDeviceId = configuration.DeviceId;
                transaction.Amount = amount;
                transaction.UserId = UserID;
                transaction.AccountingDate = accountingDate;


                #endregion
                return transaction;

            }
        }


        void ValidateRequest(AuthorizeRequest request)
        {
            // The only check made for a sale: the sequential number is tested against the
            // gateway's configured range, and EcrSdkException is thrown when it falls outside.
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        void ValidateRequest(CancelTransactionRequest request)
        {
        }


        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new NotImplementedException();
        }

        public override TopUpResponse TopUp(TopUpRequest request)
        {
            throw new NotImplementedException();
        }

        public override InitializeResponse Initialize(InitializeRequest request)
        {
            throw new NotImplementedException();
        }
        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            throw new NotImplementedException();
        }


        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new NotImplementedException();
        }

        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new NotImplementedException();
        }

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new NotImplementedException();
        }

    }
}
