/*
 * Builds one card-payment slip from the request's transaction, with card details deserialized from
 * the transaction's card extra info. BuildSlip pulls an application identifier from the EMV TLV
 * data and maps the card data source to an entry-mode marker. It then calls the inherited row
 * builders in sequence for the header, card block, disclaimer, amount, optional DCC block, logo,
 * signature or PIN wording and footer. On success the base class's PrintDocument goes into the
 * response; any exception is caught, logged and reported through Success and ErrorMessage instead
 * of being thrown.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Resources = Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
	public class ZabaVerifoneSlipBuilder : SlipBuilderBase
    {
        public ZabaVerifoneSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {

        }

        /// <summary>
        /// Always false: this builder makes a single slip with no separate merchant version.
        /// </summary>
        public override bool HasSeparateSlipForMerchant
        {
            get
            {
                return false;
            }
        }
    
        /// <summary>
        /// Request is set before any work, so even a failed build returns the request that caused
        /// it.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                var transaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;

                var applicationId = "";

                ZabaVerifoneResponse zabaVerifoneResponse = transaction.DeserializeCardExtraInfo<ZabaVerifoneResponse>();
				if (zabaVerifoneResponse != null)
				{
					// A TLV parse failure only writes a trace line and the slip continues without
					// an application identifier, unlike errors elsewhere, which abort the whole
					// build.
					try
					{
						var tlvs = zabaVerifoneResponse.EMVData.IsNullOrEmpty() ? null : Tlv.ParseTlv(zabaVerifoneResponse.EMVData);
						if (tlvs != null && tlvs.Count > 0)
						{
							// EMV tag 9F06 (terminal application identifier) is tried first, then
							// tag 84 (dedicated file name), and the hex value of the first match
							// is printed.
							Tlv AID = tlvs.FirstOrDefault(x => { return x.HexTag == "9F06"; });
							
							if (AID == null)
								AID = tlvs.FirstOrDefault(x => { return x.HexTag == "84"; });

							if (AID != null) //AID is mandatory for each card
							{
								applicationId = AID.HexValue;
							}
						}
					}
					catch (Exception err)
					{
						System.Diagnostics.Trace.WriteLine(
							String.Format("Error parsing Jaldavan EMV data: {0}", err));
					}
				}

                // Contactless, chip and magnetic stripe map to (CL), (C) and (D); any other source
                // leaves the marker empty beside the masked card number.
                string entryMode = string.Empty;

                if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    entryMode = "(CL)";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    entryMode = "(C)";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    entryMode = "(D)";
                }
                                
                BuildSlipTitle(transaction);

                // Separator line
                BuildDashRow();

                // The copy notice appears only when request.IsCopy is set, and the same flag is
                // passed to both amount builders below.
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                BuildTwoColumnRow("MID", transaction.ActId);
                BuildTwoColumnRow("TID", transaction.PaymentGatewayDeviceId);
                BuildTwoColumnRow(Resources.PaymentGatewayTransaction.Date_Time + ":", transaction.DateTime.ToString());

                BuildTextRow(string.Format("{0}: {1}", Resources.PaymentGatewayTransaction.TransactionNumberShort, transaction.TransactionNumberString), FontType.Regular);
                

                BuildNewLine();

                BuildTextRow(applicationId, FontType.Regular, rowAlign: RowAlign.Right);

                BuildTwoColumnRow(transaction.CardCompanyName, Resources.PaymentGatewayTransaction.ValidUntil + " **/**");

                BuildTwoColumnRow(transaction.MaskedCardId, entryMode);

                if (!String.IsNullOrEmpty(transaction.TransactionDisclaimer))
                {
                    BuildNewLine();
                    var disclaimer = transaction.TransactionDisclaimer.Trim();

                    //disclaimer preveliki za font X2
                    if (disclaimer.Length > 20)
                    {
						BuildCenteredTextRow(disclaimer, FontType.Regular);

						BuildCenteredTextRow(string.Format("{0}: {1}", Resources.PaymentGatewayTransaction.AuthorizationCodeShort, transaction.AuthorizationCode), FontType.Regular);
                    }
                    else
                    {
                        BuildCenteredTextRow(disclaimer, FontType.Regular, Enums.RowStyle.X2);
                        BuildCenteredTextRow(string.Format("{0}: {1}", Resources.PaymentGatewayTransaction.AuthorizationCodeShort, transaction.AuthorizationCode), FontType.Regular);
                    }

                    BuildNewLine();
                }
                
                BuildAmount(transaction, isCopy);

                // The DCC block prints only when the DCC amount is positive and an exchange rate
                // string is present.
                if (transaction.DccAmount > 0 && !transaction.DccExchangeRate.IsNullOrEmpty())
                {
                    var dccExchangeRateValues = transaction.DccExchangeRate.Split('|');

                    var exchangeRate = string.Empty; var markUp = string.Empty;

                    // The rate string must split on '|' into exactly two parts: "7.53|3.5" gives
                    // rate 7.53 and mark-up 3.5, while "7.53" alone leaves both empty and the rows
                    // print with blank values.
                    if (dccExchangeRateValues != null && dccExchangeRateValues.Count() == 2)
                    {
                        exchangeRate = dccExchangeRateValues[0];
                        markUp = dccExchangeRateValues[1];
                    }

                    BuildNewLine();

                    BuildTextRow(string.Format("{0}: 1 EUR = {1}", Resources.PaymentGatewayTransaction.ExchangeRate, exchangeRate), FontType.Regular, rowAlign: RowAlign.Left);
                    BuildNewLine();
                    BuildTwoColumnRow("Mark-up ECB: ", string.Format("{0} %", markUp));

                    BuildNewLine();

                    BuildDCCAmount(transaction, isCopy);

                    BuildNewLine();
                    //build dcc text
                    if (!transaction.DccNote.IsNullOrEmpty())
                    {
                        // Each line of the DCC note, whatever its line-break style, gets a blank
                        // line before it and is word-wrapped on its own, and empty lines from
                        // consecutive breaks still add spacing.
                        var newLinesArray = transaction.DccNote.Split(new[] { "\r\n", "\n", "\r" },
                                                              StringSplitOptions.None);
                        if (newLinesArray != null && newLinesArray.Count() > 0)
                        {
                            foreach (var item in newLinesArray)
                            {
                                BuildNewLine();
                                BuildRowsWithWordWrap(item);
                            }
                        }
                        else
                        {
                            BuildRowsWithWordWrap(transaction.DccNote);
                        }
                    }
                }

                // The logo is added only when the base class returns one; a null result skips it.
                var contactLessLogo = GetContactLessLogo();
                if (contactLessLogo != null)
                {
                    BuildImage(contactLessLogo);
                }


                // Signature or PIN wording appears only for successful sales; any other
                // transaction type or result goes straight to the footer.
                if (transaction.TransactionType == PaymentGatewayTransactionType.Sale && transaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildNewLine();

                    // Signature slips print the charge consent and a signature heading, then four
                    // blank lines as space to sign.
                    if (transaction.RequiresSignature)
                    {
                        BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount, FontType.Regular);
                        BuildCenteredTextRow(Resources.PaymentGatewayTransaction.SignatureCaps, FontType.Regular, rowStyle: RowStyle.X2);
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                    }
                    else
                    {
                        if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                        {
                            // Contactless payments state PIN authorization only from 100 upward:
                            // an amount of 80 prints just the charge consent, while 150 prints the
                            // PIN line first. Payments that are not contactless always print the
                            // PIN line.
                            if (transaction.Amount >= 100)
                            {
                                BuildCenteredTextRow(Resources.PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, rowStyle: RowStyle.X2);
                            }
                        }
                        else
                        {
                            BuildCenteredTextRow(Resources.PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, rowStyle: RowStyle.X2);
                        }

                        BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount, FontType.Regular);
                    }
                }

                BuildNewLine();

                // Separator line
                BuildDashRow();

                BuildCenteredTextRow(Resources.PaymentGatewayTransaction.PleaseSaveReceipt, FontType.Regular);

                // PrintDocument is the base-class document built up by the calls above, and it is
                // attached only on success.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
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
