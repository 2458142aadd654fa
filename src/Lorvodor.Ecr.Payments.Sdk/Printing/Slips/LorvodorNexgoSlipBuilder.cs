/*
 * Builds the printed customer slip for a card transaction handled through this terminal gateway.
 * BuildSlip reads the stored gateway transaction and tries to deserialize its CardExtraInfo into
 * the terminal response model. It then emits rows in a fixed order: header IDs, card and entry
 * method, transaction type, reference numbers, an optional DCC disclosure, amounts, result,
 * signature area, custom slip text and the response-code footer. Rows accumulate through the base
 * class's Build helpers, and PrintDocument is copied into the response only if every step
 * completes. Any exception becomes Success false with the message logged, instead of propagating.
 */
using System;
using System.Globalization;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorNexgo;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class LorvodorNexgoSlipBuilder : SlipBuilderBase
    {
        public LorvodorNexgoSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {

        }

        /// <summary>
        /// Tells callers that this builder produces no separate merchant slip.
        /// </summary>
        public override bool HasSeparateSlipForMerchant
        {
            get
            {
                return false;
            }
        }
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            BuildSlipResponse output = new BuildSlipResponse()
            {
                Request = request,
            };
            try
            {
                var ptrans = request.PaymentGatewayTransaction;
                var IsCopy = request.IsCopy;
                var EnableGraphics = request.EnableGraphics;
                var PrinterConfigurationType = request.PrinterConfigurationType;


                // Stays null when CardExtraInfo is empty or not parseable. Every later block that
                // needs terminal data (TID/MID, AID, RC) is then skipped rather than failing the
                // slip.
                LorvodorNexgoTransactionResponse lorvodorNexgoTransactionResponse = null;
                if (string.IsNullOrEmpty(ptrans.CardExtraInfo) == false)
                {
                    try
                    {
                        lorvodorNexgoTransactionResponse = ptrans.DeserializeCardExtraInfo<LorvodorNexgoTransactionResponse>();
                    }
                    catch
                    {
                        // ignored
                        // this catch is required to handle situation where value of CardExtraInfo is message rather than json serialized LorvodorNexgoTransactionResponse
                    }
                }

                if (IsCopy == true)
                {
                    BuildIsCopyMessage();
                }


                BuildTwoColumnRow("Terminal Name", ptrans.PaymentGatewayDeviceId);
                // TID comes from the transaction record, while MID comes from the parsed terminal
                // response; either cell prints with a null value when its source is missing.
                if (lorvodorNexgoTransactionResponse != null)
                {
                    string terminalId = null;
                    if (ptrans.TerminalId != null)
                    {
                        terminalId = ptrans.TerminalId.ToString();
                    }
                    BuildTwoColumnRow("Terminal ID/TID", terminalId);
                    string MID = null;
                    if (lorvodorNexgoTransactionResponse.TransRespDataObject != null && lorvodorNexgoTransactionResponse.TransRespDataObject.PublicData != null)
                    {
                        MID = lorvodorNexgoTransactionResponse.TransRespDataObject.PublicData.MerchantNo;
                    }
                    BuildTwoColumnRow("Merchant ID/MID", MID);
                }

                BuildNewLine();

                BuildTextRow(ptrans.CardCompanyName, FontType.Regular, RowStyle.X2, RowAlign.Left);

                // Entry-method code appended after the masked PAN: CL for contactless, D for
                // magnetic stripe, and C for every other data source.
                string cardEntryMethod = "C";
                if(ptrans.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    cardEntryMethod = "CL";
                }
                else if(ptrans.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    cardEntryMethod = "D";
                }
                BuildTextRow(string.Format("{0} {1}", ptrans.EncryptedPAN, cardEntryMethod), FontType.Regular, null, RowAlign.Left);
                // The AID row prints only for EMV transactions, judged by the presence of EMV tags
                // in the terminal response, and only when the transaction carries a non-empty AID.
                if (lorvodorNexgoTransactionResponse != null && lorvodorNexgoTransactionResponse.IsEMVTransaction == true)
                {
                    string AID = null;
                    if (string.IsNullOrEmpty(ptrans.AID) == false)
                    {
                        AID = ptrans.AID;
                    }
                    if (string.IsNullOrEmpty(AID) == false)
                    {
                        BuildTextRow(string.Format("AID: {0}", AID), FontType.Regular, null, RowAlign.Left);
                    }
                    string APN = null;
                    if (string.IsNullOrEmpty(APN) == false)
                    {
                        BuildTextRow(string.Format("APN: {0}", APN), FontType.Regular, null, RowAlign.Left);
                    }
                }

                // Transaction types other than Sale and Storno leave the label empty, so the row
                // shows only the expiry cell.
                string trans_type = "";
                if (ptrans.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    if (ptrans.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                        trans_type = "PRODAJA BESKONTAKTNO";
                    else
                        trans_type = "PRODAJA";
                }
                else if (ptrans.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    trans_type = "STORNO";
                }
                BuildTwoColumnRow(trans_type, string.Format("EXP.: {0}", ptrans.CardExpiration));

                // The contactless logo appears only when graphics are enabled and the card was
                // read contactless; a null logo is skipped silently.
                if (EnableGraphics == true && ptrans.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    byte[] contactLessLogoDocument = GetContactLessLogo();
                    if (contactLessLogoDocument != null)
                    {
                        BuildImage(contactLessLogoDocument);
                    }
                }

                BuildTwoColumnRow(string.Format("BR. PROMETA: {0}", ptrans.AccountingPeriod), string.Format("BR. POTVRDE: {0}", ptrans.TransactionId));
                BuildTwoColumnRow(string.Format("RRN: {0}", ptrans.TransactionNumberString), string.Format("REFERENTNI BROJ: {0}", ptrans.TransactionSequence));
                // Both cells format the same DateTime value; the date pattern ends with a literal
                // dot after the year, giving day.month.year.
                BuildTwoColumnRow(string.Format("DATUM: {0:dd.MM.yyyy.}", ptrans.DateTime), string.Format("VRIJEME: {0:HH:mm:ss}", ptrans.DateTime));
                BuildTextRow(string.Format("BR. ODOBRENJA: {0}", ptrans.AuthorizationCode), FontType.Regular, null, RowAlign.Right);

                // TryParse leaves DCCPerformed at 0 for a null or non-numeric IsDCC, so the DCC
                // block prints only when IsDCC parses exactly to 1.
                int DCCPerformed = 0;
                int.TryParse(ptrans.IsDCC, out DCCPerformed);
                if (DCCPerformed == 1)
                {
                    BuildNewLine();
                    BuildTwoColumnRow(string.Format("DCC STAN: {0}", ptrans.DCCStanNbr), string.Format("AMOUNT: {0:0.00} {1}", ptrans.Amount, ptrans.Currency));
                    decimal exchangeRate = 0;
                    if (string.IsNullOrEmpty(ptrans.DccExchangeRate) == false)
                    {
                        // The stored rate is parsed independently of culture and divided by 100.
                        // For example, "12345" becomes 123.45 and prints as 123.45000 with the f5
                        // format. A non-numeric rate throws here and ends the build through the
                        // general catch with Success false.
                        exchangeRate = (decimal.Parse(ptrans.DccExchangeRate, CultureInfo.InvariantCulture) / 100);
                    }
                    BuildTwoColumnRow("", string.Format("EXCHANGE RATE: {0:f5}", exchangeRate));
                    BuildTwoColumnRow("", string.Format("TRANSACTION AMOUNT: {0:0.00} {1}", ptrans.DccAmount, ptrans.ForeignCurrency));
                    BuildNewLine();
                    // Template 1 uses {1} twice, so the foreign currency appears both as an
                    // offered option and as the chosen one.
                    string template1 = "I have been offered to be charged in {0} or {1}. I choose to be charged in {1} and my decision is final.";
                    string template2 = "I have chosen to use currency conversion provided by {0}.";
                    string template3 = "Exchange rate provided by {0} includes all applicable fees in accordance with banks tariff.";
                    BuildRowsWithWordWrap(string.Format(template1, ptrans.Currency, ptrans.ForeignCurrency), RowAlign.Left);
                    BuildNewLine();
                    BuildRowsWithWordWrap(string.Format(template2, ptrans.AcquirerName), RowAlign.Center);
                    BuildNewLine();
                    BuildRowsWithWordWrap(string.Format(template3, ptrans.AcquirerName), RowAlign.Center);
                }

                // Every amount prints as the currency code, an underscore and the value with two
                // decimals.
                string currencyPrefix = ptrans.Currency + "_";
                // With a non-zero tip, the bill line is derived as Amount minus TipAmount. For
                // Amount 110.00 and TipAmount 10.00 it prints bill 100.00, tip 10.00 and then the
                // total 110.00, each with the currency prefix. A null or zero tip prints only the
                // total.
                if (ptrans.TipAmount != null && ptrans.TipAmount != 0)
                {
                    BuildTwoColumnRow("RAČUN/BILL", string.Format("{0}{1:0.00}", currencyPrefix, ptrans.Amount - ptrans.TipAmount));
                    BuildTwoColumnRow("NAPOJNICA/TIP", string.Format("{0}{1:0.00}", currencyPrefix, ptrans.TipAmount));
                    BuildNewLine();
                }
                BuildTextRow(string.Format("{0}{1:0.00}", currencyPrefix, ptrans.Amount), FontType.Regular, RowStyle.X2, RowAlign.Right);

                BuildNewLine();
                // Any result other than Success prints as declined.
                if (ptrans.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildTextRow("ODOBRENO", FontType.Regular, RowStyle.X2, RowAlign.Center);
                }
                else
                {
                    BuildTextRow("ODBIJENO", FontType.Regular, RowStyle.X2, RowAlign.Center);
                }
                BuildNewLine();

                // The charge-consent text appears only on successful sales. When a signature is
                // required, the slip adds the signature label and four blank lines as room to
                // sign.
                if (ptrans.TransactionType == PaymentGatewayTransactionType.Sale && ptrans.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    if (ptrans.RequiresSignature == true)
                    {
                        BuildTextRow("Teretite moj račun za navedeni iznos", FontType.Regular, null, RowAlign.Center);
                        BuildTextRow("POTPIS", FontType.Regular, RowStyle.X2, RowAlign.Center);
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                    }
                    else
                    {
                        BuildTextRow("Teretite moj račun za navedeni iznos", FontType.Regular, null, RowAlign.Center);
                    }
                }


                // Custom slip text, when present, is word-wrapped and framed by dash rows.
                if (string.IsNullOrEmpty(ptrans.SlipText) == false)
                {
                    BuildNewLine();

                    BuildDashRow();
                    BuildTextWithWordWrapCommand(ptrans.SlipText);
                    BuildDashRow();

                    BuildNewLine();
                }


                BuildDashRow();
                BuildTextRow("Molimo zadržite za osobnu evidenciju", FontType.Regular, null, RowAlign.Center);

                BuildNewLine();

                // The RC footer prints whenever a terminal response was parsed, even if its custom
                // data is missing; in that case it reads just RC:.
                if (lorvodorNexgoTransactionResponse != null)
                {
                    string acquirerResponseCode = null;
                    if (lorvodorNexgoTransactionResponse.TransRespDataObject != null && lorvodorNexgoTransactionResponse.TransRespDataObject.CustomDataObject != null)
                    {
                        acquirerResponseCode = lorvodorNexgoTransactionResponse.TransRespDataObject.CustomDataObject.AcquirerResponseCode;
                    }
                    BuildTextRow(string.Format("RC:{0}", acquirerResponseCode), FontType.Regular, null, RowAlign.Left);
                }


                // Reached only when every row was built without throwing; on failure PrintDocument
                // is left unset in the response.
                output.PrintDocument = PrintDocument;
                output.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // SDK and general exceptions are handled alike: the message goes into ErrorMessage
                // and the log, and the response is returned rather than thrown.
                output.Success = false;
                output.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                output.Success = false;
                output.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            return output;

        }
    }
}
