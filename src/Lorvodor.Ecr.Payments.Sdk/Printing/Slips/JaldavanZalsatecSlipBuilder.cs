/*
 * Builds a JaldavanZalsatec card slip. The application label, TVR, TSI, CVM results and
 * transaction type text come from a JaldavanZalsatecResponseB deserialized from the card extra
 * info, while the AID, IDs, amount and codes come from the transaction itself. A short entry-mode
 * tag derived from CardDataSource is printed beside the card company name. Rows are emitted by
 * inherited Build* calls in print order; successful sales then get either a signature area or a
 * PIN and charge statement, and every built slip ends with a save-receipt line. Exceptions are
 * caught, logged and reported through Success and ErrorMessage.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class JaldavanZalsatecSlipBuilder : SlipBuilderBase
    {
        public JaldavanZalsatecSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {

        }

        public override bool HasSeparateSlipForMerchant => false;

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse()
            {
                Request = request,
            };

            try
            {
                var paymentGatewayTransaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;

                // These default to empty strings so that, when extra info is missing, the rows
                // below still print their labels with blank values, such as "APN " and "TVR   TSI
                // ".
                var applicationLabel = "";
                var TVR = "";
                var TSI = "";
                var CVMResults = "";
                var cardDataSourceLabel = "";
                var transactionLabel = "";

                var transactionExtraInfo = paymentGatewayTransaction.DeserializeCardExtraInfo<JaldavanZalsatecResponseB>();

                if (transactionExtraInfo != null)
                {
                    applicationLabel = transactionExtraInfo.AppLabel;
                    TVR = transactionExtraInfo.TVR;
                    TSI = transactionExtraInfo.TSI;
                    CVMResults = transactionExtraInfo.CVMResults;
                    var cardDataSource = transactionExtraInfo.CardDataSource;

                    transactionLabel = transactionExtraInfo.TransactionTypeText;
                }

                // The three checks test distinct enum values, so at most one label is set, and any
                // other data source leaves the label empty. For example, a contactless card gives
                // "(CL)" and a magnetic stripe gives "(D)".
                if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    cardDataSourceLabel = "(CL)";
                }
                if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    cardDataSourceLabel = "(C)";
                }
                if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    cardDataSourceLabel = "(D)";
                }

                //START SLIP
                BuildSlipTitle(paymentGatewayTransaction);

                //Dash Row 
                BuildDashRow();

                if (isCopy)
                {
                    //Is Copy
                    BuildIsCopyMessage();
                }

                //TID MID
                BuildTwoColumnRow("TID", paymentGatewayTransaction.PaymentGatewayDeviceId);
                BuildTwoColumnRow("MID", paymentGatewayTransaction.ActId);

                //Card type and payment type row
                BuildTwoColumnRow(paymentGatewayTransaction.CardCompanyName, cardDataSourceLabel);

                //AID APN
                BuildTwoColumnRow($"AID {paymentGatewayTransaction.AID}",
                    $"APN {applicationLabel}");

                //TVR TSI CVMR
                BuildTwoColumnRow($"TVR {TVR}  TSI {TSI}"
                    , $"CVMR {CVMResults}");

                //Masked card + expiry
                BuildTwoColumnRow(paymentGatewayTransaction.MaskedCardId,
                    $"{PaymentGatewayTransaction.ValidUntil} **/**");

                //Transaction label
                BuildTextRow(transactionLabel, FontType.Regular, RowStyle.X2);

                //Accounting period
                BuildTwoColumnRow($"{PaymentGatewayTransaction.AccountingPeriod} {paymentGatewayTransaction.AccountingPeriod}", $"{PaymentGatewayTransaction.ReceiptNumber} {paymentGatewayTransaction.TransactionNumberString}");

                BuildTextRow($"{PaymentGatewayTransaction.Date_Time}: {paymentGatewayTransaction.DateTime}");

                //Transaction sequence and authorization code
                BuildTwoColumnRow($"{PaymentGatewayTransaction.TransactionSequence} {paymentGatewayTransaction.TransactionSequence}",
                    $"{PaymentGatewayTransaction.AuthorizationCode} {paymentGatewayTransaction.AuthorizationCode}");

                if (!string.IsNullOrEmpty(paymentGatewayTransaction.TransactionDisclaimer))
                {
                    BuildNewLine();

                    var transactionDisclaimer = paymentGatewayTransaction.TransactionDisclaimer.Trim();
                    // A trimmed disclaimer over 20 characters prints with the base default style,
                    // while one of 20 characters or fewer, such as a 12-character text, gets
                    // RowStyle.X2.
                    if (transactionDisclaimer.Length > 20)
                    {
                        BuildTextRow(transactionDisclaimer);
                    }
                    else
                    {
                        BuildTextRow(transactionDisclaimer, FontType.Regular, RowStyle.X2);
                    }

                    BuildNewLine();
                }

                //Total sum
                BuildAmount(paymentGatewayTransaction);

                //CL logo
                var clLogo = GetContactLessLogo();
                // The logo is added whenever graphics are enabled and a logo is available,
                // whatever the card data source.
                if (enableGraphics && clLogo != null) BuildImage(clLogo);


                // Only successful sales get the authorization block; every other type or result
                // goes straight to the closing rows.
                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale &&
                paymentGatewayTransaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildNewLine();

                    // In the signature branch, the charge statement is printed above the signature
                    // label, and four blank lines are left below it.
                    if (paymentGatewayTransaction.RequiresSignature)
                    {
                        var stampLabel = PaymentGatewayTransaction.ChargeMyAccountForAmount;
                        var signatureLabel = PaymentGatewayTransaction.SignatureCaps;

                        BuildCenteredTextRow(stampLabel);
                        BuildCenteredTextRow(signatureLabel, FontType.Regular, RowStyle.X2);

                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                    }
                    else
                    {
                        // Without a signature, non-contactless cards always get the PIN line,
                        // while contactless cards get it only when Amount is at least 100. So an
                        // amount of 100 prints it and 99 does not. The charge statement follows in
                        // both cases.
                        if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                        {
                            if (paymentGatewayTransaction.Amount >= 100)
                            {
                                BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, RowStyle.X2);
                            }
                        }
                        else
                        {
                            BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, RowStyle.X2);
                        }
                        BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount);
                    }
                }

                // The closing dash row and save-receipt line are built for every slip that reaches
                // this point, including copies and non-sales.
                BuildNewLine();
                BuildDashRow();

                BuildCenteredTextRow(PaymentGatewayTransaction.PleaseSaveReceipt);

                // This is assigned only once every row has succeeded; either catch below leaves it
                // unassigned on the response.
                response.PrintDocument = this.PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException esdkex)
            {
                response.Success = false;
                response.ErrorMessage = esdkex.Message;
                LogError(esdkex.Message, esdkex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }

            return response;
        }
    }
}
