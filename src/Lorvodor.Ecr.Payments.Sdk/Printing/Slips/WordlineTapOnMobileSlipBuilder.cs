/*
 * Turns a Tap on Mobile card transaction into a printed slip, choosing between a full approved
 * layout and several declined-style layouts. BuildSlip takes the gateway transaction from the
 * request and tries to deserialize its CardExtraInfo JSON into a WordlineTomTransactionResponse.
 * It then branches on whether that parse gave an object, whether the result code is Success, and
 * whether the type is Sale or Storno. In the approved path most rows are gated by the receipt
 * json's ShouldPrintElement with a merchant flag, so merchant and cardholder slips can differ.
 * Rows are laid out by the base-class Build* helpers in call order. A copy marker is added last
 * when requested, and the base PrintDocument is returned.
 */
using System;
using System.Drawing.Printing;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.WordlineTapOnMobile;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Slip builder for the Tap on Mobile gateway, driven entirely by the transaction record and
    /// the gateway JSON stored in its CardExtraInfo.
    /// </summary>
    public class WordlineTapOnMobileSlipBuilder : SlipBuilderBase
    {

        /// <summary>
        /// Returns true, so callers are told a distinct merchant slip exists; BuildSlip honours
        /// this by turning request.SlipRecipientType into the isForMerchant flag passed to every
        /// ShouldPrintElement check.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => true;

        /// <summary>
        /// Adds no state of its own; country code and debug mode are passed straight to the base
        /// builder.
        /// </summary>
        public WordlineTapOnMobileSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {

        }

        /// <summary>
        /// Builds the whole slip in one pass and returns it in a response that always carries the
        /// original request. Success is set to true only when every row was built without an
        /// exception escaping.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            // The request is attached before the try block, so even a failed build hands the
            // caller back the request it sent.
            BuildSlipResponse response = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                Models.PaymentGatewayTransaction transaction = request.PaymentGatewayTransaction;
                bool isCopy = request.IsCopy;
                string extraInfo = transaction.CardExtraInfo;
                int rowLength = request.RowLength;

                if (rowLength == 0)
                {
                    rowLength = request.RowLength;
                }

                // Any recipient type other than Merchant is treated as the cardholder side for
                // every element check below.
                bool isForMerchant = request.SlipRecipientType == SlipRecipientType.Merchant;

                // The title is emitted first on every path, so all the branches below only add
                // rows after it.
                BuildSlipTitle(transaction);

                // A null or empty CardExtraInfo skips parsing altogether and falls to the final
                // else branch, which uses only fields of the transaction record.
                if (!extraInfo.IsNullOrEmpty())
                {
                    WordlineTomTransactionResponse transactionResponse = null;

                    // A malformed JSON string is logged with the transaction GUID and leaves
                    // transactionResponse null. Building does not stop; the slip falls through to
                    // the "could not deserialize" layout further down.
                    try { transactionResponse = JsonConvert.DeserializeObject<WordlineTomTransactionResponse>(extraInfo); }
                    catch (Exception ex)
                    {
                        LogError(
                            $"PrintWordlineTapOnMobileSlip: error while parsing response for transaction: {transaction.TransactionGuid} Ex: {ex.ToString()}",
                            ex);
                    }

                    if (transactionResponse != null)
                    {
                        // Only a Success result can produce the detailed approved layout; any
                        // other result code prints the declined layout built from the parsed
                        // response.
                        if (transaction.TransactionResult == PaymentGatewayResultCode.Success)
                        {
                            // Sale and Storno share the detailed layout, which differs only in the
                            // amount block. Any other successful type goes to the declined-style
                            // block in the else branch.
                            if (transaction.TransactionType == PaymentGatewayTransactionType.Sale || transaction.TransactionType == PaymentGatewayTransactionType.Storno)
                            {
                                // If receipt or json is missing here, the resulting exception is
                                // caught by the outer handler, and the response comes back without
                                // Success being set.
                                Json json = transactionResponse.receipt.json;

                                Shopinfo shopInfo = json.shopInfo;
                                Additionaldata additionalData = json.additionalData;

                                // When the shopInfo element is allowed but the object is absent, a
                                // single dash row is still printed, so the separator above the
                                // timestamp stays in place.
                                if (json.ShouldPrintElement("shopInfo", isForMerchant))
                                {
                                    if (shopInfo != null)
                                    {
                                        BuildDashRow();

                                        BuildTextRow(shopInfo.name, FontType.Regular,
                                            rowAlign: RowAlign.Left);

                                        // Only the address is word-wrapped; the shop name and
                                        // country are printed as single rows.
                                        if (!shopInfo.address.IsNullOrWhiteSpace())
                                        {
                                            BuildRowsWithWordWrap(shopInfo.address, RowAlign.Left);
                                        }

                                        // Zip code and city are joined into one wrapped row when
                                        // both are present, for example "10000 Townsville". If
                                        // only one is present it is printed alone, and if neither
                                        // is present no row is added.
                                        if (!shopInfo.zipCode.IsNullOrEmpty() && !shopInfo.city.IsNullOrEmpty())
                                        {
                                            BuildRowsWithWordWrap($"{shopInfo.zipCode} {shopInfo.city}", RowAlign.Left);
                                        }
                                        else if(!shopInfo.zipCode.IsNullOrEmpty())
                                        {
                                            BuildTextRow(shopInfo.zipCode, FontType.Regular,
                                                rowAlign: RowAlign.Left);
                                        } else if (!shopInfo.city.IsNullOrEmpty())
                                        {
                                            BuildTextRow(shopInfo.city, FontType.Regular,
                                                rowAlign: RowAlign.Left);
                                        }
                                         

                                        if (!shopInfo.country.IsNullOrEmpty())
                                        {
                                            BuildTextRow(shopInfo.country, FontType.Regular,
                                                rowAlign: RowAlign.Left);
                                        }

                                        BuildDashRow();
                                    }
                                    else
                                    {
                                        BuildDashRow();
                                    }
                                }

                                // The timestamp comes from the transaction record, not the gateway
                                // response. It uses two-digit day and month, a dot after the year,
                                // and 24-hour time with seconds.
                                if (json.ShouldPrintElement("timestamp", isForMerchant))
                                {
                                    BuildTextRow($"{transaction.DateTime:dd.MM.yyyy. HH:mm:ss}", FontType.Regular,
                                        rowAlign: RowAlign.Left);
                                }

                                // The applicationLabel row and the brandName row further down are
                                // both controlled by the same "brandName" element key.
                                if (json.ShouldPrintElement("brandName", isForMerchant))
                                {
                                    BuildTextRow(transactionResponse.applicationLabel, FontType.Regular,
                                        rowAlign: RowAlign.Left);
                                }

                                if (json.ShouldPrintElement("maskedPan", isForMerchant))
                                {
                                    BuildTextRow(json.maskedPan, FontType.Regular,
                                        rowAlign: RowAlign.Left);
                                }

                                // Only a Sale gets the tip, total and DCC breakdown; a Storno gets
                                // the single amount row in the else branch.
                                if (transaction.TransactionType == PaymentGatewayTransactionType.Sale)
                                {
                                    if (json.ShouldPrintElement("tipAmount", isForMerchant))
                                    {
                                        // The tip split is shown only for a non-null, non-zero
                                        // tip. For example, an Amount of 25.00 with a TipAmount of
                                        // 5.00 prints an Amount row of 20.00, then a tip row of
                                        // 5.00, and the total row below still shows 25.00.
                                        if (transaction.TipAmount != null && transaction.TipAmount != 0)
                                        {
                                            decimal? amountWithoutTip = transaction.Amount - transaction.TipAmount;
                                            // The "0.00" format rounds to two decimals and uses
                                            // the current culture's decimal separator, so 3.456
                                            // prints as 3.46, or as 3,46 under a comma culture.
                                            BuildTwoColumnRow($"{PaymentGatewayTransaction.Amount}:",
                            $"{transaction.Currency} {string.Format("{0:0.00}", amountWithoutTip)}");

                                            BuildTwoColumnRow($"{PaymentGatewayTransaction.TipAmount}:",
                                $"{transaction.Currency} {string.Format("{0:0.00}", transaction.TipAmount)}");

                                        }
                                    }

                                    if (json.ShouldPrintElement("amount", isForMerchant))
                                    {
                                        BuildTwoColumnRow($"{PaymentGatewayTransaction.TotalAmount}:",
                                            $"{transaction.Currency} {string.Format("{0:0.00}", transaction.Amount)}");
                                    }

                                    // IsDCC is a string. A failed parse leaves isDcc at 0, so only
                                    // a value that parses to exactly 1 prints the DCC rows; values
                                    // such as "true", null or "" print nothing.
                                    if (json.ShouldPrintElement("dcc", isForMerchant))
                                    {
                                        int isDcc;
                                        int.TryParse(transaction.IsDCC, out isDcc);
                                        if (isDcc == 1)
                                        {

                                            // The DCC amount is labelled with ForeignCurrency
                                            // rather than the transaction's own Currency.
                                            BuildTwoColumnRow($"{PaymentGatewayTransaction.DCCAmount}:",
                                                $"{transaction.ForeignCurrency} {string.Format("{0:0.00}", transaction.DccAmount)}");

                                            decimal dccExchangeRate;
                                            decimal.TryParse(transaction.DccExchangeRate, out dccExchangeRate);

                                            // The exchange rate row shows the DccExchangeRate
                                            // string exactly as stored, not the parsed decimal.
                                            BuildTwoColumnRow($"{PaymentGatewayTransaction.ExchangeRateCaps}:",
                                                $"{transaction.DccExchangeRate}");
                                        }
                                    }
                                }
                                else
                                {
                                    // For a Storno the currency code itself is the left-hand label
                                    // and the bare amount is on the right, unlike the labelled
                                    // Sale rows.
                                    if (json.ShouldPrintElement("amount", isForMerchant))
                                    {
                                        BuildTwoColumnRow($"{transaction.Currency}", $"{string.Format("{0:0.00}", transaction.Amount)}");
                                    }
                                }
                                // This header is printed on every approved slip, whatever the
                                // element flags say.
                                BuildTextRow($"{PaymentGatewayTransaction.TransactionDetails}:", FontType.Regular,
                                    rowAlign: RowAlign.Left);

                                // The status row needs both the element flag and additionalData,
                                // since the status text lives on additionalData.
                                if (json.ShouldPrintElement("transactionStatus", isForMerchant) && additionalData != null)
                                {
                                    BuildTwoColumnRow("Status:", additionalData.transactionStatus);
                                }

                                if (json.ShouldPrintElement("authorizationCode", isForMerchant))
                                {
                                    BuildTwoColumnRow($"{PaymentGatewayTransaction.AuthorizationCodeLong}:", json.authorizationCode);
                                }

                                // The cryptogram row is labelled with the cid value itself, so it
                                // is skipped when cid is null even if the element flag allows it.
                                if (json.ShouldPrintElement("applicationCryptogram", isForMerchant) && additionalData != null && additionalData.cid != null)
                                {
                                    BuildTwoColumnRow($"{additionalData.cid}:", additionalData.applicationCryptogram);
                                }

                                if (json.ShouldPrintElement("applicationIdentifier", isForMerchant))
                                {
                                    BuildTwoColumnRow($"AID:", json.applicationIdentifier);
                                }

                                // The contactless marker is not subject to ShouldPrintElement; it
                                // depends only on the transaction's card data source.
                                if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                                {
                                    BuildTextRow("Contactless", FontType.Regular, rowAlign: RowAlign.Left);
                                }

                                // The card data input row is also ungated. The
                                // "WPI_CARD_DATA_INPUT_" prefix is stripped, so a value such as
                                // "WPI_CARD_DATA_INPUT_X" prints as "X".
                                if (!json.cardDataInput.IsNullOrEmpty())
                                {
                                    string cardDataInput = json.cardDataInput.Replace("WPI_CARD_DATA_INPUT_", "");
                                    BuildTwoColumnRow($"{PaymentGatewayTransaction.CardDataInput}:", cardDataInput);
                                }

                                if (json.ShouldPrintElement("cardExpiration", isForMerchant))
                                {
                                    BuildTwoColumnRow($"{PaymentGatewayTransaction.CardExpiryDate}:", json.cardExpiration);
                                }

                                // Sale and Storno use resource labels. The additionalData fallback
                                // is only reachable for other types, which this approved block
                                // does not currently receive.
                                if (json.ShouldPrintElement("transactionType", isForMerchant))
                                {
                                    if (transaction.TransactionType == PaymentGatewayTransactionType.Sale)
                                    {
                                        BuildTwoColumnRow($"{PaymentGatewayTransaction.Type}:", $"{PaymentGatewayTransaction.SaleShortCaps}");
                                    }
                                    else if (transaction.TransactionType == PaymentGatewayTransactionType.Storno)
                                    {
                                        BuildTwoColumnRow($"{PaymentGatewayTransaction.Type}:", $"{PaymentGatewayTransaction.StornoCaps}");
                                    }
                                    else if (additionalData != null)
                                    {
                                        BuildTwoColumnRow($"{PaymentGatewayTransaction.Type}:", additionalData.transactionType);
                                    }

                                }

                                if (json.ShouldPrintElement("terminalIdentifier", isForMerchant))
                                {
                                    BuildTwoColumnRow($"POS ID:", json.terminalIdentifier);
                                }

                                // The merchant identifier row is printed unconditionally, unlike
                                // the terminal identifier row above it.
                                BuildTwoColumnRow($"MID:", transactionResponse.merchantIdentifier);

                                // When the element is allowed but the response has no reference,
                                // the placeholder "(-)" is printed, so the row never appears
                                // empty.
                                if (json.ShouldPrintElement("reference", isForMerchant))
                                {
                                    string reference = "(-)";

                                    if (!transactionResponse.reference.IsNullOrEmpty())
                                    {
                                        reference = transactionResponse.reference;
                                    }

                                    BuildTwoColumnRow($"{PaymentGatewayTransaction.Reference}:", reference);
                                }

                                // The brand name row is printed only when the element flag allows
                                // it and the response has a brand name, with the "WPI_BRAND_NAME_"
                                // prefix removed.
                                if (json.ShouldPrintElement("brandName", isForMerchant) &&
                                    !transactionResponse.brandName.IsNullOrEmpty())
                                {
                                    string brandName = transactionResponse.brandName.Replace("WPI_BRAND_NAME_", "");
                                    BuildTextRow(brandName, FontType.Regular, rowAlign: RowAlign.Left);
                                }

                                BuildDashRow();
                                
                            }
                            else
                            {
                                // A successful result for a type other than Sale or Storno is laid
                                // out like a declined transaction, using the terminal and merchant
                                // identifiers from the parsed response.
                                BuildDashRow();

                                BuildTextRow($"{PaymentGatewayTransaction.TransactionDetails}", FontType.Regular,
                                    rowAlign: RowAlign.Left);
                                BuildTwoColumnRow($"{PaymentGatewayTransaction.Date_Time}:",
                                    $"{transaction.DateTime:dd.MM.yyyy. HH:mm:ss}");
                                BuildTwoColumnRow("POS ID:", transactionResponse.terminalIdentifier);
                                BuildTwoColumnRow("MID:", transactionResponse.merchantIdentifier);
                                BuildTextRow("GUID:", FontType.Regular,
                                    rowAlign: RowAlign.Left);
                                BuildTextRow(transaction.TransactionGuid.ToString(), FontType.Regular,
                                    rowAlign: RowAlign.Left);

                                // The "WPI_ERR_COND_" and "WPI_RESULT_" prefixes are stripped so
                                // only the trailing code is printed. Each row is skipped when its
                                // field is null or empty.
                                if (!transactionResponse.errorCondition.IsNullOrEmpty())
                                {
                                    string errorCondition =
                                        transactionResponse.errorCondition.Replace("WPI_ERR_COND_", "");
                                    BuildTwoColumnRow("Error condition:", errorCondition);
                                }

                                if (!transactionResponse.result.IsNullOrEmpty())
                                {
                                    string result = transactionResponse.result.Replace("WPI_RESULT_", "");
                                    BuildTwoColumnRow("Result:", result);
                                }

                                // A remark, when present, is boxed between dash rows and centred.
                                if(!transactionResponse.remark.IsNullOrEmpty()){
                                    BuildDashRow();
                                    BuildTextRow($"{transactionResponse.remark}", FontType.Regular, rowAlign: RowAlign.Center);
                                    BuildDashRow();
                                }

                                // Every declined-style footer has the same shape: the Declined
                                // resource text at double size, a "---" line, then "Transaction"
                                // and "Declined" as two double-size rows, closed by a dash row.
                                BuildTextRow($"{PaymentGatewayTransaction.Declined}", FontType.Regular,
                                    rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);
                                BuildTextRow("---", FontType.Regular, rowAlign: RowAlign.Center);
                                BuildTextRow("Transaction", FontType.Regular, rowStyle: RowStyle.X2,
                                    rowAlign: RowAlign.Center);

                                BuildTextRow("Declined", FontType.Regular, rowStyle: RowStyle.X2,
                                    rowAlign: RowAlign.Center);
                                BuildDashRow();
                            }
                        }
                        else
                        {
                            // Any non-Success result with a parsed response gets the declined
                            // layout. Its identifiers, error condition, result and remark all come
                            // from the gateway response.
                            BuildDashRow();
                            BuildTextRow($"{PaymentGatewayTransaction.TransactionDetails}", FontType.Regular,
                                rowAlign: RowAlign.Left);
                            BuildTwoColumnRow($"{PaymentGatewayTransaction.Date_Time}:",
                                $"{transaction.DateTime:dd.MM.yyyy. HH:mm:ss}");
                            BuildTwoColumnRow("POS ID:", transactionResponse.terminalIdentifier);
                            BuildTwoColumnRow("MID:", transactionResponse.merchantIdentifier);
                            BuildTextRow("GUID:", FontType.Regular,
                                rowAlign: RowAlign.Left);
                            BuildTextRow(transaction.TransactionGuid.ToString(), FontType.Regular,
                                rowAlign: RowAlign.Left);

                            if (!transactionResponse.errorCondition.IsNullOrEmpty())
                            {
                                string errorCondition =
                                    transactionResponse.errorCondition.Replace("WPI_ERR_COND_", "");
                                BuildTwoColumnRow("Error condition:", errorCondition);
                            }

                            if (!transactionResponse.result.IsNullOrEmpty())
                            {
                                string result = transactionResponse.result.Replace("WPI_RESULT_", "");
                                BuildTwoColumnRow("Result:", result);
                            }

                            if (!transactionResponse.remark.IsNullOrEmpty())
                            {
                                BuildDashRow();
                                BuildTextRow($"{transactionResponse.remark}", FontType.Regular, rowAlign: RowAlign.Center);
                                BuildDashRow();
                            }

                            BuildTextRow($"{PaymentGatewayTransaction.Declined}", FontType.Regular,
                                rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);
                            BuildTextRow("---", FontType.Regular, rowAlign: RowAlign.Center);
                            BuildTextRow("Transaction", FontType.Regular, rowStyle: RowStyle.X2,
                                rowAlign: RowAlign.Center);

                            BuildTextRow("Declined", FontType.Regular, rowStyle: RowStyle.X2,
                                rowAlign: RowAlign.Center);
                            BuildDashRow();
                        }
                    }
                    else
                    {
                        // Reached when CardExtraInfo was present but parsing threw or returned
                        // null. The POS ID falls back to the transaction's PaymentGatewayDeviceId,
                        // and there is no MID row because no response is available.
                        BuildDashRow();
                        BuildTextRow($"{PaymentGatewayTransaction.TransactionDetails}", FontType.Regular,
                            rowAlign: RowAlign.Left);
                        BuildTwoColumnRow($"{PaymentGatewayTransaction.Date_Time}:",
                            $"{transaction.DateTime:dd.MM.yyyy. HH:mm:ss}");
                        BuildTwoColumnRow("POS ID:", transaction.PaymentGatewayDeviceId);
                        BuildTextRow("GUID:", FontType.Regular,
                            rowAlign: RowAlign.Left);
                        BuildTextRow(transaction.TransactionGuid.ToString(), FontType.Regular,
                            rowAlign: RowAlign.Left);


                        // The transaction disclaimer takes priority. Only when it is empty does
                        // the slip print the fixed deserialization message, so this layout always
                        // shows one boxed explanation.
                        if (!transaction.TransactionDisclaimer.IsNullOrEmpty())
                        {
                            BuildDashRow();
                            BuildTextRow($"{transaction.TransactionDisclaimer}", FontType.Regular, rowAlign: RowAlign.Center);
                            BuildDashRow();
                        }
                        else
                        {
                            BuildDashRow();
                            BuildTextRow("Error while deserializing response", FontType.Regular, rowAlign: RowAlign.Center);
                            BuildDashRow();
                        }

                        BuildTextRow($"{PaymentGatewayTransaction.Declined}", FontType.Regular,
                            rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);
                        BuildTextRow("---", FontType.Regular, rowAlign: RowAlign.Center);
                        BuildTextRow("Transaction", FontType.Regular, rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);

                        BuildTextRow("Declined", FontType.Regular, rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);
                        BuildDashRow();
                    }
                }
                else
                {
                    // Reached when there was no gateway JSON at all. The layout matches the
                    // parse-failure case, except that nothing is printed between the dash rows
                    // when the disclaimer is empty.
                    BuildDashRow();
                    BuildTextRow($"{PaymentGatewayTransaction.TransactionDetails}", FontType.Regular,
                        rowAlign: RowAlign.Left);
                    BuildTwoColumnRow($"{PaymentGatewayTransaction.Date_Time}:",
                        $"{transaction.DateTime:dd.MM.yyyy. HH:mm:ss}");
                    BuildTwoColumnRow("POS ID:", transaction.PaymentGatewayDeviceId);
                    BuildTextRow("GUID:", FontType.Regular,
                        rowAlign: RowAlign.Left);
                    BuildTextRow(transaction.TransactionGuid.ToString(), FontType.Regular,
                        rowAlign: RowAlign.Left);

                    if (!transaction.TransactionDisclaimer.IsNullOrEmpty())
                    {
                        BuildDashRow();
                        BuildTextRow($"{transaction.TransactionDisclaimer}", FontType.Regular, rowAlign: RowAlign.Center);
                        BuildDashRow();
                    }

                    BuildTextRow($"{PaymentGatewayTransaction.Declined}", FontType.Regular, rowStyle: RowStyle.X2,
                        rowAlign: RowAlign.Center);
                    BuildTextRow("---", FontType.Regular, rowAlign: RowAlign.Center);
                    BuildTextRow("Transaction", FontType.Regular, rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);

                    BuildTextRow("Declined", FontType.Regular, rowStyle: RowStyle.X2, rowAlign: RowAlign.Center);
                    BuildDashRow();
                }

                // The copy marker is added after whichever branch ran, so it always follows the
                // footer.
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                // These two assignments run only when no exception escaped the row building above.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged as text. The response still carries the
                // request, but PrintDocument and Success are not set by this method.
                LogError(ex.Message, ex);
            }

            return response;
        }

    }

}
