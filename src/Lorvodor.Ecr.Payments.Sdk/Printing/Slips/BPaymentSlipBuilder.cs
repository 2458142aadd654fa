/*
 * Lays out a BPayment card slip as a fixed top-to-bottom sequence of inherited Build* calls, then
 * returns the filled PrintDocument inside a BuildSlipResponse. Typed BPayment data is deserialized
 * from the transaction's card extra info. When that data carries EMV data, it is decoded as TLV to
 * add the AID, APN, TVR, CVMR and cryptogram rows. Labels are read statically from
 * PaymentGatewayTransaction, while values come from the transaction instance. Failures do not
 * propagate: they set Success to false, copy the message into ErrorMessage and are logged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
	// BPayment specific slip builder
	public class BPaymentSlipBuilder : SlipBuilderBase
	{
		public BPaymentSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) {}
		public override bool HasSeparateSlipForMerchant => false;

		/// <summary>
		/// Rows appear on paper in the order of the calls below, so moving a call moves its row.
		/// Any exception leaves Success false and PrintDocument unassigned on the response.
		/// </summary>
		public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
		{
			var response = new BuildSlipResponse { Request = request };

			try
			{
				var transaction = request.PaymentGatewayTransaction;
				var isCopy = request.IsCopy;
				var graphicsEnabled = request.EnableGraphics;

				// parse extra info into typed BPayment response
				var bpayment = transaction.DeserializeCardExtraInfo<BPaymentResponse>();

				BuildSlipTitle(transaction);
				BuildDashRow();

				if (isCopy)
				{
					BuildIsCopyMessage();
				}

				BuildTwoColumnRow("Terminal ID", transaction.PaymentGatewayDeviceId);
				BuildTwoColumnRow(PaymentGatewayTransaction.Merchant, transaction.ActId);

				// Card info from transaction if available
				BuildTextRow(transaction.CardCompanyName, FontType.Regular);

				// parse EMV data to build AID/APN lines when available
				if (bpayment != null && !string.IsNullOrEmpty(bpayment.EMVData))
				{
					// Parse errors are only traced, so a malformed EMV string drops these rows
					// while the rest of the slip still prints. Any rows built before the failure
					// stay on the slip.
					try
					{
						var tlvList = Tlv.ParseTlv(bpayment.EMVData);
						if (tlvList.Count > 0)
						{
							// AID (9F06, falling back to DF name 84)
							var aid = tlvList.FirstOrDefault(t => t.HexTag == "9F06");
							// Tag 84 is consulted only when 9F06 is absent.
							if (aid == null)
							{
								aid = tlvList.FirstOrDefault(t => t.HexTag == "84");
							}
							// Application Cryptogram (9F26)
							var cryptogram = tlvList.FirstOrDefault(t => t.HexTag == "9F26");
							// Application Preferred Name (9F12)
							var appLabel = tlvList.FirstOrDefault(t => t.HexTag == "9F12");
							// CVM Results (9F34)
							var cvmr = tlvList.FirstOrDefault(t => t.HexTag == "9F34");
							// TVR (95)
							var tvr = tlvList.FirstOrDefault(t => t.HexTag == "95");

							var left = "";
							var right = "";
							// A missing tag leaves its side blank, but both two-column rows are
							// always built once the TLV list is non-empty. For example, with only
							// 9F06 present, the first row is "AID <hex>" with an empty right side,
							// and the second row is empty on both sides.
							if (aid != null)
							{
								left = $"AID {aid.HexValue}";
							}
							if (appLabel != null)
							{
								right = $"APN {appLabel.StringValue}";
							}
							BuildTwoColumnRow(left, right);

							// TVR and CVMR
							var tvrLeft = "";
							var cvmrRight = "";
							if (tvr != null)
							{
								tvrLeft = $"TVR {tvr.HexValue}";
							}
							if (cvmr != null)
							{
								cvmrRight = $"CVMR {cvmr.HexValue}";
							}
							BuildTwoColumnRow(tvrLeft, cvmrRight);

							// Application cryptogram
							if (cryptogram != null)
							{
								// The cryptogram is printed as bare hex with no label.
								BuildTextRow($"{cryptogram.HexValue}");
							}
						}
					}
					catch (Exception ex)
					{
						Trace.WriteLine($"Error parsing BPayment EMV data: {ex}");
					}
				}

				// Masked card + expiry
				BuildTwoColumnRow(transaction.MaskedCardId, $"{PaymentGatewayTransaction.ValidUntil} **/**");

				// Transaction number (RRN)
				if (!string.IsNullOrEmpty(transaction.TransactionNumberString))
				{
					// The RRN row is omitted entirely when the number is null or empty.
					BuildTextRow($"RRN {transaction.TransactionNumberString}");
				}

				// Accounting period / Receipt number
				BuildTwoColumnRow($"{PaymentGatewayTransaction.AccountingPeriod} {transaction.AccountingPeriod}", $"{PaymentGatewayTransaction.ReceiptNumber} {transaction.TransactionId}");

				BuildTextRow($"{PaymentGatewayTransaction.Date_Time}: {transaction.DateTime}");
				BuildTwoColumnRow($"{PaymentGatewayTransaction.TransactionSequence} {transaction.TransactionSequence}", $"{PaymentGatewayTransaction.AuthorizationCode} {transaction.AuthorizationCode}");

				if (!string.IsNullOrEmpty(transaction.TransactionDisclaimer))
				{
					BuildNewLine();
					var transactionDisclaimer = transaction.TransactionDisclaimer.Trim();
					// The trimmed length decides the style: a 21-character disclaimer prints
					// regular, while one of 20 characters or fewer gets RowStyle.X2.
					if (transactionDisclaimer.Length > 20)
					{
						BuildTextRow(transactionDisclaimer, FontType.Regular);
					}
					else
					{
						BuildTextRow(transactionDisclaimer, FontType.Regular, RowStyle.X2);
					}

					BuildNewLine();
				}

				// total
				BuildAmount(transaction);

				// CL logo if contactless
				if (graphicsEnabled && transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
				{
					// The logo needs both graphics enabled and a contactless card, and a null logo
					// is skipped without error.
					var clLogo = GetContactLessLogo();
					if (clLogo != null) BuildImage(clLogo);
				}

				// The footer is added only for successful sales. Any other transaction type or
				// result ends with the closing dash row after the amount and the logo.
				if (transaction.TransactionType == PaymentGatewayTransactionType.Sale && transaction.TransactionResult == PaymentGatewayResultCode.Success)
				{
					BuildSlipFooter(transaction, request.PrinterConfigurationType, false);
				}

				BuildDashRow();

				// This is assigned only after every row is built, so a response with Success true
				// always carries the document.
				response.PrintDocument = PrintDocument;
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
