/*
 * Drives a LorvodorEpay device for online cashless card operations (balance, sale, storno, top-up,
 * activation and cashout) and turns each device reply into a PaymentGatewayTransaction. Each
 * operation follows the same path. It strips leading 'L' characters from the configured device id,
 * changing the caller's configuration object, then resolves a device and checks its status. It
 * then sends one TransactionRequest carrying a fresh GUID as payload, confirms a
 * TransactionResponse by invoice number, and stamps the converted transaction with GUID, type,
 * user, POS, terminal and accounting date. The public device operations catch every exception and
 * report it through Success and ErrorMessage; the private Authorize helper throws and relies on
 * its public caller for that. Cashout chains two confirmed requests on one open device, using the
 * balance from the first reply as the amount of the second.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOnlineCashless;

/// <summary>
/// Keeps no fields of its own: Logger, EventAggregator, IsDebugMode and the log helpers come from
/// PaymentGatewayBase, and each call opens and disposes its own device.
/// </summary>
public class LorvodorEpayOnlineCashlessPaymentGateway : PaymentGatewayBase
{
	/// <summary>
	/// Country code and debug flag go to the base; IsDebugMode is later handed to every device the
	/// resolver creates.
	/// </summary>
	public LorvodorEpayOnlineCashlessPaymentGateway(string countryCode, bool isDebugMode) 
		: base(countryCode, isDebugMode)
	{
	}

	/// <summary>
	/// This value is written into AuthorizationProvider on each transaction the device operations
	/// return.
	/// </summary>
	public override Sdk.Enums.PaymentGatewayType PaymentGatewayType => Sdk.Enums.PaymentGatewayType.LorvodorEpayOnlineCashless;

	/// <summary>
	/// Sends identifier "111" with no amount, confirms a successful reply and returns it stamped as
	/// a Balance transaction.
	/// </summary>
	public override Messaging.CardStatusResponse CardStatus(CardStatusRequest request)
	{
		// The request is echoed on the response whether the call succeeds or fails.
		var response = new CardStatusResponse
		{
			Request = request
		};
		try
		{
			LogInformation("LorvodorEpayOnlineCashless.CardStatus", null);
			var deviceConfiguration = request.DeviceConfiguration;
			var customConfigurations = request.PosCustomConfigurations;
			DateTime accountingDate = request.AccountingDate;
			int userId = request.UserId;
			int posId = request.POS.Id;
			int ecrSequentialNumber = request.EcrSequentialNumber;

			// One GUID per call goes to the device as CustomECRPayload and is also stored as
			// TransactionGuid, so the device payload and the returned transaction carry the same
			// value.
			Guid tranactionGuid = Guid.NewGuid();
			// Stays an empty transaction if the device answers with something that is neither a
			// TransactionResponse nor an ErrorMessageResponse; it is then still stamped and
			// returned with Success true.
			PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();

			// TrimStart removes every leading 'L', e.g. "LL1234" becomes "1234". It writes back
			// into the caller's configuration, so the trimmed id is what the resolver receives and
			// what is stored as PaymentGatewayDeviceId. Repeating it is harmless because the
			// trimmed id has no leading 'L' left.
			deviceConfiguration.DeviceId = deviceConfiguration.DeviceId.TrimStart('L');
			// The using declaration keeps the device open until the method returns, across
			// request, confirmation and stamping, and disposes it even when an exception is
			// thrown.
			using var ePayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(deviceConfiguration, customConfigurations, Logger, EventAggregator, IsDebugMode);
			// Status is checked before any request; anything it throws lands in the catch blocks
			// and becomes a failed response.
			ePayDevice.CheckStatus();
			var transactionRequest = new TransactionRequest
			{
				TerminalIdentifier = deviceConfiguration.DeviceId,
				TransactionIdentifier = "111",
				CustomECRPayload = tranactionGuid.ToString()
			};
			var message = ePayDevice.SendRequest(transactionRequest);
			// A TransactionResponse only counts once confirmed. A flag of "0" or any other reply
			// type throws, which turns the whole call into Success false with that message.
			if (message is TransactionResponse transactionResponse)
			{
				// Confirms by the invoice number the device returned, addressed to the same
				// trimmed id the request used.
				var reply = ePayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, transactionRequest.TerminalIdentifier);
				if (reply is TransactionConfirmResponse confirmResponse)
				{
					if (confirmResponse.ConfirmedFlag == "0") // transaction not confirmed
					{
						throw new Exception("Nije moguće potvrditi transakciju.");
					}
				}
				else
				{
					throw new Exception("Nije moguće potvrditi transakciju.");
				}
				// Conversion happens only after confirmation has succeeded.
				paymentGatewayTransaction = transactionResponse.ToPaymentGatewayTransaction();
			}
			else if (message is ErrorMessageResponse errorMessageResponse)
			{
				// A device-side error is not thrown. It is converted into a transaction and the
				// call still reports Success true, so the outcome must be read from the returned
				// transaction.
				paymentGatewayTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
			}

			// These fields are set after conversion, so they take precedence over anything the
			// converter filled in, for both reply kinds.
			paymentGatewayTransaction.TransactionGuid = tranactionGuid;
			paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
			paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Balance;
			paymentGatewayTransaction.AccountingDate = accountingDate;
			paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
			paymentGatewayTransaction.UserId = userId;
			paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
			paymentGatewayTransaction.PosId = posId;

			// The sequence number is echoed unchanged; this gateway does not advance it.
			response.CurrentEcrSequentialNumber = ecrSequentialNumber;
			response.PaymentGatewayTransaction = paymentGatewayTransaction;
			// Success true means the exchange completed, not that the device approved it.
			response.Success = true;
		}
		catch (EcrSdkException exception)
		{
			// Both catch blocks behave the same: the exception is logged, Success is cleared and
			// its message copied, and nothing is rethrown.
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		catch (Exception exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		return response;
	}

	/// <summary>
	/// Wraps the private Authorize overload, which does the device exchange and may throw. This
	/// method turns a non-success result into SaveOrderResult fields and any exception into Success
	/// false.
	/// </summary>
	public override AuthorizeResponse Authorize(AuthorizeRequest request)
	{
		var response = new AuthorizeResponse
		{
			Request = request
		};
		try
		{
			LogInformation("LorvodorEpayOnlineCashless.Authorize", null);
			var saveOrderResult = new SaveOrderResult();
			var pos = request.POS;
			var order = request.Order;
			var authorizeAmount = request.AuthorizeAmount;
			var posCustomConfigurations = request.PosCustomConfigurations;
			int ecrSequentialNumber = request.EcrSequentialNumber;
			var deviceConfiguration = request.DeviceConfiguration;

			// A missing configuration is rejected here, before the helper would read DeviceId from
			// it.
			if (deviceConfiguration == null)
				throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");

			// The helper trims the device id inside this configuration, so the caller's object
			// changes here as in the other operations.
			var transaction = Authorize(authorizeAmount.Value, pos, request.User.Id, request.AccountingDate, deviceConfiguration, request.PosCustomConfigurations, request.ExtraInfo);
			// The enum value of the result is stored as its integer code.
			saveOrderResult.PaymentGatewayResultCode = (int)transaction.TransactionResult;
			// A declined sale still returns Success true: the call worked, and the refusal travels
			// in SaveOrderResult.Failed and its ErrorMessage.
			if (transaction.TransactionResult != PaymentGatewayResultCode.Success)
			{
				LogInformation($"LorvodorEpayOnlineCashless.Authorize: transaction failed. Status: {saveOrderResult.PaymentGatewayResultCode}, TransactionDisclaimer: {transaction.TransactionDisclaimer}", null);
				saveOrderResult.Failed = true;
				// The disclaimer is used when it has any non-whitespace text; otherwise
				// TransactionResultInfo is used, e.g. a blank disclaimer with info "X" yields "X".
				saveOrderResult.ErrorMessage = !string.IsNullOrWhiteSpace(transaction.TransactionDisclaimer) ? transaction.TransactionDisclaimer : transaction.TransactionResultInfo;
			}

			response.CurrentEcrSequentialNumber = ecrSequentialNumber;
			response.PaymentGatewayTransaction = transaction;
			response.SaveOrderResult = saveOrderResult;
			response.Success = true;
		}
		catch (EcrSdkException exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		catch (Exception exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		return response;
	}

	/// <summary>
	/// Reverses an earlier transaction by sending its TransactionId as the invoice number together
	/// with its amount. The result is a Storno transaction linked to the original by GUID.
	/// </summary>
	public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
	{
		var response = new CancelTransactionResponse
		{
			Request = request
		};
		try
		{
			LogInformation("LorvodorEpayOnlineCashless.CancelTransaction", null);
			var deviceConfiguration = request.DeviceConfiguration;
			var transaction = request.Transaction;
			int ecrSequentialNumber = request.EcrSequentialNumber;

			// Same in-place trimming of leading 'L' as in the other operations, done before the
			// device is resolved.
			deviceConfiguration.DeviceId = deviceConfiguration.DeviceId.TrimStart('L');

			PaymentGatewayTransaction newTransaction = null;

			Guid tranactionGuid = Guid.NewGuid();
			PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();
			using var ePayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(deviceConfiguration, request.PosCustomConfigurations, Logger, EventAggregator, IsDebugMode);
			ePayDevice.CheckStatus();
			// The amount goes as whole cents truncated toward zero: 12.50 becomes "1250" and
			// 12.345 becomes "1234". A value outside the int range throws OverflowException, which
			// the catch blocks turn into Success false.
			var transactionRequest = new TransactionRequest
			{
				TerminalIdentifier = deviceConfiguration.DeviceId,
				TransactionIdentifier = "114",
				InvoiceNumber = transaction.TransactionId,
				TransactionAmount1 = ((int)(transaction.Amount * 100m)).ToString(),
				TransactionAmount2 = "0",
				CustomECRPayload = tranactionGuid.ToString()
			};
			var message = ePayDevice.SendRequest(transactionRequest);
			if (message is TransactionResponse transactionResponse)
			{
				// Here conversion happens before confirmation; a failed confirmation still throws,
				// so the converted value is discarded along with the rest of the call.
				paymentGatewayTransaction = transactionResponse.ToPaymentGatewayTransaction();
				var reply = ePayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, deviceConfiguration.DeviceId);
				if (reply is TransactionConfirmResponse confirmResponse)
				{
					if (confirmResponse.ConfirmedFlag == "0") // transaction not confirmed
					{
						// Thrown as EcrSdkException here, while the other operations throw
						// Exception; the two catch blocks handle both the same way.
						throw new EcrSdkException("Nije moguće potvrditi transakciju.");
					}
				}
				else
				{
					throw new EcrSdkException("Nije moguće potvrditi transakciju.");
				}
			}
			else if (message is ErrorMessageResponse errorMessageResponse)
			{
				paymentGatewayTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
			}
			paymentGatewayTransaction.TransactionGuid = tranactionGuid;
			paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
			paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
			paymentGatewayTransaction.AccountingDate = request.AccountingDate;
			paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
			// Links the new record to the original by its GUID, not by the device TransactionId
			// sent as the invoice number.
			paymentGatewayTransaction.LinkedTransaction = transaction.TransactionGuid;
			// The stored amount is the original amount negated, e.g. 25.00 becomes -25.00, set
			// after conversion and so taking precedence over any amount from the device reply.
			paymentGatewayTransaction.Amount = transaction.Amount * -1;
			paymentGatewayTransaction.UserId = request.UserId;
			paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
			paymentGatewayTransaction.PosId = request.POS.Id;
			newTransaction = paymentGatewayTransaction;


			// As in the other operations, the sequence number is passed back unchanged.
			response.CurrentEcrSequentialNumber = ecrSequentialNumber;
			response.PaymentGatewayTransaction = newTransaction;
			response.Success = true;
		}
		catch (EcrSdkException exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		catch (Exception exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		return response;
	}

	/// <summary>
	/// Sends request.Amount with identifier "112" and returns the confirmed reply stamped as
	/// TopUpAdd.
	/// </summary>
	public override TopUpResponse TopUp(TopUpRequest request)
	{
		var response = new TopUpResponse
		{
			Request = request
		};
		try
		{
			LogInformation("LorvodorEpayOnlineCashless.TopUp", null);
			var deviceConfiguration = request.DeviceConfiguration;
			var customConfigurations = request.PosCustomConfigurations;
			DateTime accountingDate = request.AccountingDate;
			int userId = request.UserId;
			int posId = request.POS.Id;
			int ecrSequentialNumber = request.EcrSequentialNumber;
			decimal amount = request.Amount;

			deviceConfiguration.DeviceId = deviceConfiguration.DeviceId.TrimStart('L');

			Guid tranactionGuid = Guid.NewGuid();
			PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();
			using var ePayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(deviceConfiguration, customConfigurations, Logger, EventAggregator, IsDebugMode);
			ePayDevice.CheckStatus();
			// amount * 100 is truncated to whole cents like the other amounts: 10.999 becomes
			// "1099".
			var transactionRequest = new TransactionRequest
			{
				TerminalIdentifier = deviceConfiguration.DeviceId,
				TransactionIdentifier = "112",
				TransactionAmount1 = ((int)(amount * 100)).ToString(),
				CustomECRPayload = tranactionGuid.ToString()
			};
			var message = ePayDevice.SendRequest(transactionRequest);
			if (message is TransactionResponse transactionResponse)
			{
				var reply = ePayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, transactionRequest.TerminalIdentifier);
				if (reply is TransactionConfirmResponse confirmResponse)
				{
					if (confirmResponse.ConfirmedFlag == "0") // transaction not confirmed
					{
						throw new Exception("Nije moguće potvrditi transakciju.");
					}
				}
				else
				{
					throw new Exception("Nije moguće potvrditi transakciju.");
				}
				paymentGatewayTransaction = transactionResponse.ToPaymentGatewayTransaction();
			}
			else if (message is ErrorMessageResponse errorMessageResponse)
			{
				paymentGatewayTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
			}

			paymentGatewayTransaction.TransactionGuid = tranactionGuid;
			paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
			paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.TopUpAdd;
			paymentGatewayTransaction.AccountingDate = accountingDate;
			paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
			paymentGatewayTransaction.UserId = userId;
			paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
			paymentGatewayTransaction.PosId = posId;

			response.CurrentEcrSequentialNumber = ecrSequentialNumber;
			response.PaymentGatewayTransaction = paymentGatewayTransaction;
			response.Success = true;
		}
		catch (EcrSdkException exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		catch (Exception exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		return response;
	}

	/// <summary>
	/// Same single-request flow as CardStatus, using identifier "117" with no amount, and the
	/// result is recorded as ActivateCard.
	/// </summary>
	public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
	{
		var response = new ActivateCardResponse
		{
			Request = request
		};
		try
		{
			LogInformation("LorvodorEpayOnlineCashless.ActivateCard", null);
			var deviceConfiguration = request.DeviceConfiguration;
			var customConfigurations = request.PosCustomConfigurations;
			DateTime accountingDate = request.AccountingDate;
			int userId = request.UserId;
			int posId = request.POS.Id;
			int ecrSequentialNumber = request.EcrSequentialNumber;

			Guid tranactionGuid = Guid.NewGuid();
			PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();

			deviceConfiguration.DeviceId = deviceConfiguration.DeviceId.TrimStart('L');
			using var ePayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(deviceConfiguration, customConfigurations, Logger, EventAggregator, IsDebugMode);
			ePayDevice.CheckStatus();
			var transactionRequest = new TransactionRequest
			{
				TerminalIdentifier = deviceConfiguration.DeviceId,
				TransactionIdentifier = "117",
				CustomECRPayload = tranactionGuid.ToString()
			};
			var message = ePayDevice.SendRequest(transactionRequest);
			if (message is TransactionResponse transactionResponse)
			{
				var reply = ePayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, transactionRequest.TerminalIdentifier);
				if (reply is TransactionConfirmResponse confirmResponse)
				{
					if (confirmResponse.ConfirmedFlag == "0") // transaction not confirmed
					{
						throw new Exception("Nije moguće potvrditi transakciju.");
					}
				}
				else
				{
					throw new Exception("Nije moguće potvrditi transakciju.");
				}
				paymentGatewayTransaction = transactionResponse.ToPaymentGatewayTransaction();
			}
			else if (message is ErrorMessageResponse errorMessageResponse)
			{
				paymentGatewayTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
			}

			paymentGatewayTransaction.TransactionGuid = tranactionGuid;
			paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
			paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.ActivateCard;
			paymentGatewayTransaction.AccountingDate = accountingDate;
			paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
			paymentGatewayTransaction.UserId = userId;
			paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
			paymentGatewayTransaction.PosId = posId;

			response.CurrentEcrSequentialNumber = ecrSequentialNumber;
			response.PaymentGatewayTransaction = paymentGatewayTransaction;
			response.Success = true;
		}
		catch (EcrSdkException exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		catch (Exception exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		return response;
	}

	/// <summary>
	/// Runs two confirmed exchanges on one open device: identifier "111" first, then "118" with the
	/// Balance read from the first reply as its amount. Either confirmation failing throws and ends
	/// the call with Success false.
	/// </summary>
	public override CashoutResponse Cashout(CashoutRequest request)
	{
		var response = new CashoutResponse
		{
			Request = request
		};
		try
		{
			LogInformation("LorvodorEpayOnlineCashless.Cashout", null);
			var deviceConfiguration = request.DeviceConfiguration;
			var customConfigurations = request.PosCustomConfigurations;
			DateTime accountingDate = request.AccountingDate;
			int userId = request.UserId;
			var pos = request.POS;
			int posId = request.POS.Id;
			int ecrSequentialNumber = request.EcrSequentialNumber;

			Guid tranactionGuid = Guid.NewGuid();
			PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();

			deviceConfiguration.DeviceId = deviceConfiguration.DeviceId.TrimStart('L');
			using var ePayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(deviceConfiguration, customConfigurations, Logger, EventAggregator, IsDebugMode);
			ePayDevice.CheckStatus();
			var transactionRequest = new TransactionRequest
			{
				TerminalIdentifier = deviceConfiguration.DeviceId,
				TransactionIdentifier = "111",
				CustomECRPayload = tranactionGuid.ToString()
			};
			var message = ePayDevice.SendRequest(transactionRequest);
			if (message is TransactionResponse transactionResponse)
			{
				var reply = ePayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, transactionRequest.TerminalIdentifier);
				if (reply is TransactionConfirmResponse confirmResponse)
				{
					if (confirmResponse.ConfirmedFlag == "0") // transaction not confirmed
					{
						throw new Exception("Nije moguće potvrditi transakciju");
					}
				}
				else
				{
					throw new Exception("Nije moguće potvrditi transakciju");
				}
				paymentGatewayTransaction = transactionResponse.ToPaymentGatewayTransaction();

				// Balance is nullable; a null balance makes the comparison below false and takes
				// the declined branch, as does a negative one.
				decimal? amount = paymentGatewayTransaction.Balance;

				// Zero passes this check, so a card showing 0.00 still gets a second request with
				// amount "0".
				if (amount >= 0)
				{
					// The same GUID is reused as payload, so both device requests carry the same
					// CustomECRPayload.
					var transactionRequest1 = new TransactionRequest
					{
						TerminalIdentifier = deviceConfiguration.DeviceId,
						TransactionIdentifier = "118",
						TransactionAmount1 = ((int)(amount * 100)).ToString(),
						CustomECRPayload = tranactionGuid.ToString()
					};

					// If this reply is neither response type, paymentGatewayTransaction keeps the
					// result of the first exchange and is returned stamped as a Cashout.
					var message1 = ePayDevice.SendRequest(transactionRequest1);
					if (message1 is TransactionResponse transactionResponse1)
					{
						var reply1 = ePayDevice.ConfirmTransaction(transactionResponse1.InvoiceNumber, transactionRequest1.TerminalIdentifier);
						if (reply1 is TransactionConfirmResponse confirmResponse1)
						{
							if (confirmResponse1.ConfirmedFlag == "0") // transaction not confirmed
							{
								throw new Exception("Nije moguće potvrditi transakciju");
							}

						}
						else
						{
							throw new Exception("Nije moguće potvrditi transakciju");
						}
						paymentGatewayTransaction = transactionResponse1.ToPaymentGatewayTransaction();
					}
					else if (message1 is ErrorMessageResponse errorMessageResponse1)
					{
						paymentGatewayTransaction = errorMessageResponse1.ToPaymentGatewayTransaction();
					}

					// The same assignments are repeated after the outer if, which also sets
					// AuthorizationProvider and TransactionType on every path.
					paymentGatewayTransaction.TransactionGuid = tranactionGuid;
					paymentGatewayTransaction.AccountingDate = accountingDate;
					paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
					paymentGatewayTransaction.UserId = userId;
					paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
					paymentGatewayTransaction.PosId = posId;
				}
				else
				{
					// Builds a declined result instead of sending a second request, carrying over
					// the card details and balance from the first reply.
					var amountOutRangeTransaction = new PaymentGatewayTransaction();
					if (paymentGatewayTransaction != null)
					{
						amountOutRangeTransaction.TransactionGuid = tranactionGuid;
						amountOutRangeTransaction.CardCompanyName = paymentGatewayTransaction.CardCompanyName;
						amountOutRangeTransaction.CardDataSource = paymentGatewayTransaction.CardDataSource;
						amountOutRangeTransaction.CardId = paymentGatewayTransaction.CardId;
						amountOutRangeTransaction.Balance = paymentGatewayTransaction.Balance;
						amountOutRangeTransaction.CardExtraInfo = paymentGatewayTransaction.CardExtraInfo;
						amountOutRangeTransaction.CardExpiration = paymentGatewayTransaction.CardExpiration;
					}
					// The result is marked AuthorizationFailed with a fixed result text and
					// disclaimer "declined"; the method still returns Success true, so callers
					// must read TransactionResult.
					amountOutRangeTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
					amountOutRangeTransaction.TransactionType = PaymentGatewayTransactionType.Cashout;
					amountOutRangeTransaction.TransactionResultInfo = "Iznos s kartice nije ispravan";
					amountOutRangeTransaction.TransactionDisclaimer = "declined";
					paymentGatewayTransaction = amountOutRangeTransaction;
				}
			}
			else if (message is ErrorMessageResponse errorMessageResponse)
			{
				paymentGatewayTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
			}

			// Applied to every path through the method, including device errors from the first
			// request and the declined branch.
			paymentGatewayTransaction.TransactionGuid = tranactionGuid;
			paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
			paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Cashout;
			paymentGatewayTransaction.AccountingDate = accountingDate;
			paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
			paymentGatewayTransaction.UserId = userId;
			paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
			paymentGatewayTransaction.PosId = posId;

			response.CurrentEcrSequentialNumber = ecrSequentialNumber;
			response.PaymentGatewayTransaction = paymentGatewayTransaction;
			response.Success = true;
		}
		catch (EcrSdkException exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		catch (Exception exception)
		{
			response.Success = false;
			response.ErrorMessage = exception.Message;
			LogError(exception.Message, exception);
		}
		return response;
	}

	public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
		=> throw new NotImplementedException();

	public override InitializeResponse Initialize(InitializeRequest request)
		=> throw new NotImplementedException();

	public override CloseDayResponse CloseDay(CloseDayRequest request)
		=> throw new NotImplementedException();

	public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
		=> throw new NotImplementedException();

	/// <summary>
	/// Exposes no commands; callers receive an empty array rather than null.
	/// </summary>
	public override PaymentGatewayCommand[] GetCommandList()
		=> new PaymentGatewayCommand[0];

	#region Private

	/// <summary>
	/// Performs the sale exchange with identifier "113" and returns the stamped transaction. It
	/// trims the caller's configuration.DeviceId in place, and any exception propagates to the
	/// public Authorize.
	/// </summary>
	PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, DateTime accountingDate, PaymentGatewayDeviceConfiguration configuration, IEnumerable<PosCustomConfiguration> customConfigurations, PaymentGatewayExtraInfo extraInfo = null)
	{
		Guid tranactionGuid = Guid.NewGuid();
		PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();
		configuration.DeviceId = configuration.DeviceId.TrimStart('L');

		using var ePayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode);
		ePayDevice.CheckStatus();
		// Restrictions falls back to an empty string when extraInfo is null or its restriction is
		// null or empty, Tip comes from GetTipSetting, and the amount is truncated to whole cents
		// as elsewhere.
		var transactionRequest = new TransactionRequest
		{
			TerminalIdentifier = configuration.DeviceId,
			TransactionIdentifier = "113",
			TransactionAmount1 = ((int)(amount * 100m)).ToString(),
			Restrictions = extraInfo != null && !string.IsNullOrEmpty(extraInfo.LorvodorEpayPaymentRestriction) ? extraInfo.LorvodorEpayPaymentRestriction : string.Empty,
			Tip = GetTipSetting(extraInfo),
			CustomECRPayload = tranactionGuid.ToString()
		};
		var message = ePayDevice.SendRequest(transactionRequest);
		if (message is TransactionResponse transactionResponse)
		{
			var reply = ePayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, transactionRequest.TerminalIdentifier);
			if (reply is TransactionConfirmResponse confirmResponse)
			{
				if (confirmResponse.ConfirmedFlag == "0") // transaction not confirmed
				{
					throw new Exception("Nije moguće potvrditi transakciju.");
				}
			}
			else
			{
				throw new Exception("Nije moguće potvrditi transakciju.");
			}
			// As in CardStatus, conversion waits until the confirmation has succeeded.
			paymentGatewayTransaction = transactionResponse.ToPaymentGatewayTransaction();
		}
		else if (message is ErrorMessageResponse errorMessageResponse)
		{
			paymentGatewayTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
		}

		paymentGatewayTransaction.TransactionGuid = tranactionGuid;
		paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
		paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
		paymentGatewayTransaction.AccountingDate = accountingDate;
		paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
		paymentGatewayTransaction.UserId = UserID;
		paymentGatewayTransaction.TerminalId = configuration.TerminalId;
		paymentGatewayTransaction.PosId = pos.Id;
		return paymentGatewayTransaction;
	}
	/// <summary>
	/// Chooses the tip field for the sale request. A non-zero ForcedTipAmount is checked first and
	/// takes precedence over LorvodorEpayTipConfiguration, which is passed through unchanged. "0"
	/// is sent when neither applies or extraInfo is null.
	/// </summary>
	string GetTipSetting(PaymentGatewayExtraInfo extraInfo)
	{
		if (extraInfo == null) return "0";
		// Null and zero are treated alike; both fall through to the configured tip setting.
		if (extraInfo.ForcedTipAmount != null && extraInfo.ForcedTipAmount != 0)
		{
			// Converted to cents and truncated: 2.50 gives "250" and 1.005 gives "100"; a negative
			// amount keeps its sign.
			int ForcedTipAmount = (int)(extraInfo.ForcedTipAmount * 100);
			return $"{ForcedTipAmount}";
		}
		if (extraInfo.LorvodorEpayTipConfiguration != null) return extraInfo.LorvodorEpayTipConfiguration;
		return "0";
	}
	#endregion
}
