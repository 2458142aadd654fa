/*
 * Runs cash payments and refunds for a device reached over TCP, with one VnePaymentMachineClient
 * per call. Authorize and CancelTransaction follow the same path. Each first calls
 * SetConfiguration to load the operator name and two timing values into instance fields, then
 * validates the device settings. Each then starts an operation on the machine and polls it until
 * it finishes, fails or stalls. Authorize first clears any pending payments through
 * ClearPendingPayments, which calls DeletePendingPayment for each one. The other gateway
 * operations throw NotImplementedException.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;

using Newtonsoft.Json;

#endregion


namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine
{
	public class VnePaymentGateway : PaymentGatewayBase
	{
		/// <summary>
		/// RequestStatus values. Every branch compares only against REQUEST_ACK, so any other value
		/// is handled as a NACK.
		/// </summary>
		private const int            REQUEST_ACK                   = 1;
		private const int            REQUEST_NACK                  = 2;
		/// <summary>
		/// Values of the polled PaymentStatus. Only PAYMENT_COMPLETED is tested; anything else
		/// counts as still running.
		/// </summary>
		private const int            PAYMENT_COMPLETED             = 1;
		private const int            PAYMENT_IN_PROGRESS           = 2;
		/// <summary>
		/// Values of PaymentDetails.Status in a poll response, compared with ordinal string
		/// equality, so case matters.
		/// </summary>
		private const string         PAYMENT_STATUS_COMPLETED      = "completed";
		private const string         PAYMENT_STATUS_PENDING        = "pending";
		private const string         PAYMENT_STATUS_NOT_COMPLETED  = "notCompleted";
		private const string         REFUND_STATUS_COMPLETED       = "completed";
		/// <summary>
		/// Sent as CancellationMode in every delete request that DeletePendingPayment builds.
		/// </summary>
		private const int            CANCELLATION_MODE_RETURN_ALL  = 2;
		/// <summary>
		/// Shared by all calls on this instance. SetConfiguration overwrites it on every Authorize
		/// and CancelTransaction; 10 becomes a 10000 ms stall limit.
		/// </summary>
		private       int            _machinePoolTimeoutSeconds    = 10;
		/// <summary>
		/// Sleep between polls, in milliseconds. It is reset to 500 by SetConfiguration when no
		/// positive value is configured.
		/// </summary>
		private       int            _poolingTimeoutMs             = 500;
		/// <summary>
		/// Unlike the two timing fields, this keeps its previous value when the configuration has
		/// no non-blank operator name.
		/// </summary>
		private       string         _operatorName;

		public override PaymentGatewayType PaymentGatewayType
		{
			get
			{
				return PaymentGatewayType.VnePaymentMachine;
			}
		}

		/// <summary>
		/// PaymentStatus codes returned by a delete request. DeletePendingPayment treats 1 and 3 as
		/// deleted, 2 as retry and 4 as a final failure.
		/// </summary>
		private const int DELETE_PAYMENT_COMPLETED       = 1;
		private const int DELETE_PAYMENT_IN_PROGRESS     = 2;
		private const int DELETE_PAYMENT_CANNOT_CANCEL   = 3;
		private const int DELETE_PAYMENT_CANNOT_RETURN   = 4;

		/// <summary>
		/// Matched with exact string equality against PosCustomConfiguration.Name.
		/// </summary>
		private const string OperatorNameKey             = "VnePaymentMachine.OperatorName";
		private const string PoolingTimeoutMsKey         = "VnePaymentMachine.PoolingTimeoutMs";
		private const string MachinePoolTimeoutSecondsKey = "VnePaymentMachine.MachinePoolTimeoutSeconds";

		public VnePaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
		{
			
		}

		/// <summary>
		/// Returns Success = true with the outcome in PaymentGatewayTransaction and SaveOrderResult
		/// whenever the device flow runs to an end. Success is false only when an exception
		/// escapes, such as a validation failure.
		/// </summary>
		public override AuthorizeResponse Authorize(AuthorizeRequest request)
		{
			var r = new AuthorizeResponse
			{
				Request = request
			};

			try
			{
				LogInformation("VnePaymentMachine.Authorize");

				var pos                       = request.POS;
				var order                     = request.Order;
				var authorizeAmount           = request.AuthorizeAmount;
				var posCustomConfigurations   = request.PosCustomConfigurations;
				var deviceConfiguration       = request.DeviceConfiguration;
				var extraInfo                 = request.ExtraInfo;
				var amount                    = request.AuthorizeAmount;
				var terminalId                = deviceConfiguration?.TerminalId;

				// Must run before the operator-name check, because that check reads the field this
				// call sets.
				SetConfiguration(posCustomConfigurations);

				if (string.IsNullOrEmpty(_operatorName))
				{
					throw new Exception("Naziv operatera nije definiran");
				}

				if (deviceConfiguration == null)
				{
					throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");
				}

				// Only a missing or zero amount is rejected here.
				if (!amount.HasValue || amount.Value == 0)
				{
					throw new Exception("Iznos mora biti veći od 0");
				}

				var saveOrderResult = new SaveOrderResult();

				// Only TCP devices are handled. The checks below need a TcpConfiguration with a
				// non-blank IP address.
				if (deviceConfiguration.InterfaceType != PaymentGatewayInterfaceType.Tcp)
				{
					throw new Exception("Unsupported interface");
				}

				if (deviceConfiguration.TcpConfiguration == null)
				{
					throw new Exception("Tcp configuration is not defined");
				}

				var ipAddress = deviceConfiguration.TcpConfiguration.IpAddress;

				if (string.IsNullOrWhiteSpace(ipAddress))
				{
					throw new Exception("IP address is not defined");
				}

				var client = new VnePaymentMachineClient(ipAddress, Logger);

				var transaction = new PaymentGatewayTransaction
				{
					Amount                   = amount.Value,
					AccountingDate           = request.AccountingDate,
					DateCreated              = DateTime.Now,
					DateTime                 = DateTime.Now,
					TransactionType          = PaymentGatewayTransactionType.Sale,
					CardCompanyName          = string.Empty,
					PosId                    = pos?.Id ?? 0,
					TerminalId               = terminalId,
					PaymentMethodId          = request.Order?.PaymentMethod?.Id,
					SelectedPaymentMethodId  = request.Order?.PaymentMethod?.Id,
					AuthorizationProvider    = PaymentGatewayType.VnePaymentMachine,
				};

				// A new payment is started only once every payment the machine still lists as
				// pending has been deleted.
				var clearPendingResult = ClearPendingPayments(
					client,
					_operatorName);

				if (!clearPendingResult)
				{
					LogError("Pending payments are queued. Cannot delete pending payments.");

					transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
					var message                       = "Failed - cannot delete previous payments";
					transaction.TransactionResultInfo = message;
					transaction.TransactionDisclaimer = message;
					// This early exit keeps Failed at its default, unlike the other failure paths.
					saveOrderResult.PaymentGatewayResultCode = (int)POS.SaveTransactionResult.Unsusccesstful;
					saveOrderResult.PaymentGatewayAuthorizationMessage = message;

					r.PaymentGatewayTransaction = transaction;
					r.SaveOrderResult = saveOrderResult;
					// True because the device flow completed; the failure is reported through
					// TransactionResult and the result code.
					r.Success = true;
					return r;
				}

				// The machine works in cents, and the cast truncates: 12.50 becomes 1250 and
				// 12.345 becomes 1234.
				var beginPaymentRequest = new VneBeginPaymentRequest
				{
					Amount = (int)(amount.Value * 100),
					Refundable = true,
					CreditCard = false,
					OperatorName = _operatorName,
				};

				var beginPaymentResult = client.BeginPaymentRequest(beginPaymentRequest);

				if (beginPaymentResult.Result != null)
				{
					var beginPayment = beginPaymentResult.Result;

					// An ACK starts the polling loop. Any other status falls through to the NACK
					// branch, which records ErrorCode when the device gave one.
					if (beginPayment.RequestStatus == REQUEST_ACK)
					{
						// Pool payment cycle

						var tryPool                 = true;
						// Despite its name, this is moved only when the inserted value changes, so
						// the timeout measures how long the customer has made no progress.
						var lastPoolTime            = DateTime.Now;
						// Seeded with the cents amount, so the first poll compares its derived
						// value against the requested amount.
						var previousPaymentInserted = beginPaymentRequest.Amount;
						VnePoolPaymentStatusResponse finalPoolResult  = null;

						// Each pass checks for a stall, polls once and then either returns, breaks
						// out with a failure or sleeps _poolingTimeoutMs before the next pass.
						while (tryPool)
						{
							// Check for timeout

							if (_machinePoolTimeoutSeconds > 0)
							{
								var timeSincePreviousPoll = DateTime.Now - lastPoolTime;

								// With the default 10 seconds, the payment is abandoned once more
								// than 10000 ms pass without a change in the inserted value.
								if (timeSincePreviousPoll.TotalMilliseconds > (_machinePoolTimeoutSeconds * 1000))
								{
									// Timeout
									string message;

									VnePoolPaymentStatusResponse paymentStatusResponse = null;
										
									// Tries to cancel the payment and return the money. The out
									// value is the status polled after the delete, or null.
									var result = DeletePendingPayment(beginPayment.UniqueTransactionId, client, _operatorName, out paymentStatusResponse);

									if (result)
									{
										message = "User timeout - payment deleted";
										transaction.TransactionResultInfo = message;
										transaction.TransactionDisclaimer = message;
										saveOrderResult.PaymentGatewayAuthorizationMessage = message;
									}
									else
									{
										message = "User timeout - cannot delete payment";
										transaction.TransactionResultInfo = message;
										transaction.TransactionDisclaimer = message;
										saveOrderResult.PaymentGatewayAuthorizationMessage = message;
									}

									transaction.TransactionResult     = PaymentGatewayResultCode.UserTimeout;
									// SerializeObject of a null status response produces the text
									// "null".
									transaction.ExtraInfo             = JsonConvert.SerializeObject(paymentStatusResponse);
									// finalPoolResult is set here: the first pass cannot time out
									// because almost no time has passed, and a failed poll leaves
									// the loop before another pass.
									transaction.TransactionId          = finalPoolResult.UniqueTransactionId;
									transaction.AuthorizationCode      = finalPoolResult.UniqueTransactionId;
									saveOrderResult.PaymentGatewayResultCode = (int)POS.SaveTransactionResult.Timeout;
									saveOrderResult.Failed            = true;

									r.PaymentGatewayTransaction = transaction;
									r.SaveOrderResult = saveOrderResult;
									r.Success = true;
									return r;
								}
							}

							// Check if amount is paid

							var poolRequest = new VnePoolPaymentStatusRequest
							{
								UniqueTransactionId = beginPayment.UniqueTransactionId,
								OperatorName = _operatorName,
							};

							// One status request per pass, tied to the transaction id returned by
							// BeginPaymentRequest.
							var poolResult = client.PoolPaymentStatus(poolRequest);

							if (poolResult.Result != null)
							{
								finalPoolResult = poolResult.Result;

								if (finalPoolResult.RequestStatus == REQUEST_ACK)
								{
									// Read before the PaymentStatus test because both branches
									// below use it.
									var paymentStatus = finalPoolResult.PaymentDetails.Status;

									// PAYMENT_COMPLETED means the machine has finished. The detail
									// status then decides between paid in full and not paid.
									if (finalPoolResult.PaymentStatus == PAYMENT_COMPLETED)
									{
										// Payment is complete

										tryPool = false;

										// Only the exact text "completed" counts as success. Any
										// other finished status deletes the payment and reports
										// failure.
										if (paymentStatus == PAYMENT_STATUS_COMPLETED)
										{
											// paid in full

											transaction.TransactionResult     = PaymentGatewayResultCode.Success;
											transaction.TransactionResultInfo = finalPoolResult.PaymentDetails.Status;
											transaction.TransactionDisclaimer = finalPoolResult.PaymentDetails.Status.ToUpper();
											transaction.TransactionId          = finalPoolResult.UniqueTransactionId;
											transaction.AuthorizationCode      = finalPoolResult.UniqueTransactionId;
											transaction.ExtraInfo             = JsonConvert.SerializeObject(finalPoolResult);
											saveOrderResult.PaymentGatewayResultCode   = (int)POS.SaveTransactionResult.Susccessful;
											saveOrderResult.PaymentGatewayAuthorizationMessage  =
												finalPoolResult.PaymentDetails.Status.ToUpper();
										}
										else
										{
											// not paid

											VnePoolPaymentStatusResponse paymentStatusResponse = null;
										
											var result = DeletePendingPayment(beginPayment.UniqueTransactionId, client, _operatorName, out paymentStatusResponse);

											// result reflects whether DeletePendingPayment saw the
											// delete succeed, and the message tells the cashier
											// whether money went back.
											var message = result ? "Not completed - returned amount" : "Not completed - cannot return amount";

											transaction.TransactionResultInfo = message;
											transaction.TransactionDisclaimer = message;
											saveOrderResult.PaymentGatewayAuthorizationMessage = message;
											transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
											transaction.ExtraInfo             = JsonConvert.SerializeObject(paymentStatusResponse);
											transaction.TransactionId          = finalPoolResult.UniqueTransactionId;
											transaction.AuthorizationCode      = finalPoolResult.UniqueTransactionId;
											// Non-success endings of the polling loop report the
											// Timeout save result, not only real timeouts.
											saveOrderResult.PaymentGatewayResultCode = (int)POS.SaveTransactionResult.Timeout;
											saveOrderResult.Failed            = true;

											r.PaymentGatewayTransaction = transaction;
											r.SaveOrderResult = saveOrderResult;
											r.Success = true;
											return r;
										}
									}
									else
									{
										// Payment is not complete yet

										// Status can be:
										// notCompleted
										// pending


										if (paymentStatus != PAYMENT_STATUS_PENDING)
										{
											// A running payment whose status is anything other
											// than "pending" (for example "notCompleted") is ended
											// at once and its amount returned.
											VnePoolPaymentStatusResponse paymentStatusResponse = null;
										
											var result = DeletePendingPayment(beginPayment.UniqueTransactionId, client, _operatorName, out paymentStatusResponse);

											var message = result ? "Not completed - returned amount" : "Not completed - cannot return amount";

											transaction.TransactionResultInfo = message;
											transaction.TransactionDisclaimer = message;
											saveOrderResult.PaymentGatewayAuthorizationMessage = message;
											transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
											transaction.ExtraInfo             = JsonConvert.SerializeObject(paymentStatusResponse);
											transaction.TransactionId          = finalPoolResult.UniqueTransactionId;
											transaction.AuthorizationCode      = finalPoolResult.UniqueTransactionId;
											saveOrderResult.PaymentGatewayResultCode = (int)POS.SaveTransactionResult.Timeout;
											saveOrderResult.Failed            = true;

											r.PaymentGatewayTransaction = transaction;
											r.SaveOrderResult = saveOrderResult;
											r.Success = true;
											return r;
										}
										else
										{
											// Reset timeout counter when customer is paying

											var currentlyInserted = finalPoolResult.PaymentDetails.Inserted - (finalPoolResult.PaymentDetails.Amount + finalPoolResult.PaymentDetails.Rest);

											// The derived value is Inserted minus (Amount plus
											// Rest). With Inserted 500, Amount 1000 and Rest 0 it
											// is -500, which differs from the seed 1000, so the
											// stall timer restarts. An unchanged value on later
											// polls lets the timer run on.
											if (currentlyInserted != previousPaymentInserted)
											{
												lastPoolTime = DateTime.Now;
											}

											previousPaymentInserted = currentlyInserted;
										}

									}
								}
								else
								{
									LogError("PoolPaymentStatus returned NACK");

									// The NACK case records the device error code when one is
									// present, then breaks out of the loop to the shared response
									// assignment at the end.
									var message = finalPoolResult.ErrorCode.HasValue ? $"Payment error ({finalPoolResult.ErrorCode})" : "Payment error";
									transaction.TransactionResultInfo = message;
									transaction.TransactionDisclaimer = message;
									transaction.AuthorizationCode      = finalPoolResult.UniqueTransactionId;
									transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
									saveOrderResult.PaymentGatewayResultCode   = (int)POS.SaveTransactionResult.Unsusccesstful;

									break;
								}
							}
							else
							{
								LogError("PoolPaymentStatus HTTP ERROR");

								const string message = "Connection failed";
								transaction.TransactionResultInfo = message;
								transaction.TransactionDisclaimer = message;

								// Null-conditional because the failed request may be the first
								// poll, made before any response was stored.
								transaction.AuthorizationCode      = finalPoolResult?.UniqueTransactionId;
								transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
								saveOrderResult.PaymentGatewayResultCode   = (int)POS.SaveTransactionResult.Unsusccesstful;
								saveOrderResult.Failed            = true;

								break;
							}

							// No sleep after the final pass, so a completed payment returns
							// without the extra delay.
							if (tryPool)
							{
								Thread.Sleep(_poolingTimeoutMs);
							}
						}
					}
					else
					{
						LogError("BeginPayment returned NACK");

						var message = beginPayment.ErrorCode.HasValue ? $"Payment error ({beginPayment.ErrorCode})" : "Payment error";
						// The id comes from the NACK response itself, because no payment was
						// started.
						transaction.AuthorizationCode      = beginPayment.UniqueTransactionId;
						transaction.TransactionResultInfo = message;
						transaction.TransactionDisclaimer = message;
						transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
						saveOrderResult.PaymentGatewayResultCode   = (int)POS.SaveTransactionResult.Unsusccesstful;
						saveOrderResult.Failed            = true;
					}
				}
				else
				{
					LogError("BeginPayment HTTP error");

					const string message = "Connection failed";
					transaction.TransactionResultInfo = message;
					transaction.TransactionDisclaimer = message;
					transaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
					saveOrderResult.PaymentGatewayResultCode   = (int)POS.SaveTransactionResult.Unsusccesstful;
					saveOrderResult.Failed            = true;
				}

				// Reached after a full payment, a NACK or a connection failure. Each of these has
				// already filled in the transaction and SaveOrderResult.
				r.PaymentGatewayTransaction = transaction;
				r.SaveOrderResult = saveOrderResult;
				r.Success = true;
			}
			catch (EcrSdkException ex)
			{
				r.Success = false;
				r.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				r.Success = false;
				r.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return r;
		}

		/// <summary>
		/// Refunds an earlier payment by its TransactionId and builds a negative Storno transaction
		/// from the refunded cents the machine reports. As in Authorize, device-level failures
		/// still return Success = true.
		/// </summary>
		public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
		{
			var r = new CancelTransactionResponse
			{
				Request = request
			};

			try
			{
				LogInformation("VnePaymentMachine.CancelTransaction");

				var deviceConfiguration = request.DeviceConfiguration;
				var posCustomConfigurations = request.PosCustomConfigurations;
				var transaction = request.Transaction;
				var pos = request.POS;
				// Read before any validation, so DeviceConfiguration must be non-null here.
				var terminalId = deviceConfiguration.TerminalId;
				
				SetConfiguration(posCustomConfigurations);
				
				if (string.IsNullOrEmpty(_operatorName))
				{
					throw new Exception("Naziv operatera nije definiran");
				}

				if (deviceConfiguration.InterfaceType != PaymentGatewayInterfaceType.Tcp)
				{
					throw new Exception("Unsupported interface");
				}

				if (deviceConfiguration.TcpConfiguration == null)
				{
					throw new Exception("Tcp configuration is not defined");
				}

				var ipAddress = deviceConfiguration.TcpConfiguration.IpAddress;

				if (string.IsNullOrWhiteSpace(ipAddress))
				{
					throw new Exception("IP address is not defined");
				}

				// The refund transaction created next starts with the negated original amount. A
				// completed refund replaces it with the amount actually refunded.
				var client = new VnePaymentMachineClient(ipAddress, Logger);

				// Prepare transaction

				var refundTransaction = new PaymentGatewayTransaction
				{
					Amount = transaction.Amount * (decimal)-1,
					AccountingDate = request.AccountingDate,
					DateCreated = DateTime.Now,
					DateTime = DateTime.Now,
					TransactionType = PaymentGatewayTransactionType.Storno,
					CardCompanyName = string.Empty,
					PosId = pos?.Id ?? 0,
					TerminalId = terminalId,
					AuthorizationProvider = PaymentGatewayType.VnePaymentMachine,
				};

				// Begin refund

				var refundRequest = new VneBeginRefundRequest
				{
					UniqueTransactionId = transaction.TransactionId,
					OperatorName = _operatorName,
				};

				// The refund targets the original payment's TransactionId, which Authorize set to
				// the machine's UniqueTransactionId.
				var refundResult = client.BeginRefund(refundRequest);

				if (refundResult.Result != null)
				{
					var beginRefund = refundResult.Result;

					if (beginRefund.RequestStatus == REQUEST_ACK)
					{
						// Pool refund cycle

						var tryPool = true;
						var lastRefundProgressTime = DateTime.Now;
						// -1 cannot match a real refunded count, so the first poll always counts
						// as progress and starts the stall timer.
						int previousRefunded = -1;

						while (tryPool)
						{
							// Check is refund completed

							var poolRefundRequest = new VnePoolRefundStatusRequest
							{
								UniqueTransactionId = transaction.TransactionId
							};

							// Unlike payment polling, this request carries no operator name.
							var poolRefundResult = client.PoolRefundStatus(poolRefundRequest);

							if (poolRefundResult.Result != null)
							{
								var poolRefund = poolRefundResult.Result;

								if (poolRefund.RequestStatus == REQUEST_ACK)
								{
									if (poolRefund.RefundStatus == REFUND_STATUS_COMPLETED)
									{
										// Refund is complete

										tryPool = false;

										// The refund counts as full only when the refunded cents
										// equal the cents to refund. Otherwise it is recorded as
										// failed, with the partial amount.
										if (poolRefund.Refunded == poolRefund.ToRefund)
										{
											// Full refund
											refundTransaction.TransactionResult     = PaymentGatewayResultCode.Success;
											refundTransaction.TransactionResultInfo = poolRefund.RefundStatus;
											refundTransaction.TransactionDisclaimer = poolRefund.RefundStatus.ToUpper();
											refundTransaction.TransactionId          = poolRefund.UniqueTransactionId;
											// Converts cents to a negative decimal: Refunded 1250
											// gives -12.50.
											refundTransaction.Amount                = -1 * ((decimal)poolRefund.Refunded / 100); // *(-1) Always storno // Refunded is in cents
											refundTransaction.ExtraInfo             = JsonConvert.SerializeObject(poolRefund);
											refundTransaction.AuthorizationCode      = poolRefund.UniqueTransactionId;
										}
										else
										{
											const string message = "Refund error - cannot return amount";
											refundTransaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
											refundTransaction.TransactionResultInfo = message;
											refundTransaction.TransactionDisclaimer = message;
											refundTransaction.TransactionId          = poolRefund.UniqueTransactionId;
											refundTransaction.Amount                = -1 * ((decimal)poolRefund.Refunded / 100); // *(-1) Always storno // Refunded is in cents
											refundTransaction.ExtraInfo             = JsonConvert.SerializeObject(poolRefund);
											refundTransaction.AuthorizationCode      = poolRefund.UniqueTransactionId;
										}

									}
									else
									{
										// retry refund

										if (poolRefund.Refunded != previousRefunded)
										{
											// Any change in refunded cents restarts the stall
											// timer, so the loop has no overall limit while the
											// machine keeps paying out.
											previousRefunded = poolRefund.Refunded;
											lastRefundProgressTime = DateTime.Now;
										}
										else if (_machinePoolTimeoutSeconds > 0 && (DateTime.Now - lastRefundProgressTime).TotalMilliseconds > (_machinePoolTimeoutSeconds * 1000))
										{
											// Reached only when the refunded amount has stayed
											// unchanged longer than _machinePoolTimeoutSeconds *
											// 1000 ms. With the default this is more than 10000
											// ms.
											LogError("Refund not completed. Timeout");

											const string message = "Refund timeout - cannot return amount";
											refundTransaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
											refundTransaction.TransactionResultInfo = message;
											refundTransaction.TransactionDisclaimer = message;
											refundTransaction.AuthorizationCode      = poolRefund.UniqueTransactionId;

											break;
										}

										// Logged on every unfinished poll, including those that
										// restarted the timer.
										LogInformation("Refund not completed. Retrying refund...");
									}
								}
								else
								{
									LogError("PoolRefundStatus returned NACK");

									// The NACK case records the device error code when present
									// and, like the other loop exits, leaves TransactionResult
									// untouched.
									var message = poolRefund.ErrorCode.HasValue ? $"Refund error ({poolRefund.ErrorCode})" : "Refund error";
									refundTransaction.AuthorizationCode      = poolRefund.UniqueTransactionId;
									refundTransaction.TransactionResultInfo = message;
									refundTransaction.TransactionDisclaimer = message;

									break;
								}
							}
							else
							{
								LogError("PoolRefundStatus HTTP error");

								const string message = "Connection failed";
								refundTransaction.AuthorizationCode      = refundTransaction.TransactionId;
								refundTransaction.TransactionResultInfo = message;
								refundTransaction.TransactionDisclaimer = message;

								break;
							}

							// Sleeps only when another poll follows, so a completed refund returns
							// at once.
							if (tryPool)
							{
								Thread.Sleep(_poolingTimeoutMs);
							}
						}
					}
					else
					{
						LogError("BeginRefund returned NACK");

						var message = beginRefund.ErrorCode.HasValue ? $"Refund error ({beginRefund.ErrorCode})" : "Refund error";
						// TransactionId is not assigned on this path, so AuthorizationCode takes
						// whatever value the new transaction already holds.
						refundTransaction.AuthorizationCode      = refundTransaction.TransactionId;
						refundTransaction.TransactionResultInfo = message;
						refundTransaction.TransactionDisclaimer = message;
						refundTransaction.TransactionResult     = PaymentGatewayResultCode.AuthorizationFailed;
					}
				}
				else
				{
					LogError("BeginRefund HTTP error");

					const string message = "Connection failed";
					refundTransaction.AuthorizationCode      = refundTransaction.TransactionId;
					refundTransaction.TransactionResultInfo = message;
					refundTransaction.TransactionDisclaimer = message;
				}

				// Every path that reaches here, success or failure, returns the refund transaction
				// with Success = true.
				r.PaymentGatewayTransaction = refundTransaction;
				r.Success = true;
			}
			catch (EcrSdkException ex)
			{
				r.Success = false;
				r.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				r.Success = false;
				r.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return r;

		}

		/// <summary>
		/// This operation and all the ones below are not supported by this gateway and throw on
		/// every call.
		/// </summary>
		public override TopUpResponse TopUp(TopUpRequest request)
		{
			throw new NotImplementedException();
		}

		public override CashoutResponse Cashout(CashoutRequest request)
		{
			throw new NotImplementedException();
		}

		public override CardStatusResponse CardStatus(CardStatusRequest request)
		{
			throw new NotImplementedException();
		}

		public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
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

		public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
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

		/// <summary>
		/// Repeats delete requests until the machine reports deleted, cannot cancel or cannot
		/// return, until a NACK or missing response, or until _machinePoolTimeoutSeconds passes. It
		/// then polls the payment once so callers can store its final status. Returns true only for
		/// delete codes 1 and 3.
		/// </summary>
		private bool DeletePendingPayment(string uniqueTransactionId, VnePaymentMachineClient client, string operatorName, out VnePoolPaymentStatusResponse paymentStatusResponse)
		{
			LogInformation($"Trying to delete pending payment ID: {uniqueTransactionId}");

			var  tryCancellation   = true;
			var  paymentDeleted    = false;
			// The retry timeout counts from the first delete request, not from the last progress.
			var  deleteStartTime   = DateTime.Now;
			paymentStatusResponse  = null;

			VneDeletePendingPaymentResponse deletePendingPaymentResult = null;

			while (tryCancellation)
			{
				var deletePendingPaymentRequest = new VneDeletePendingPaymentRequest
				{
					CancellationMode     = CANCELLATION_MODE_RETURN_ALL,
					UniqueTransactionId  = uniqueTransactionId,
					OperatorName         = operatorName,
				};

				var result = client.DeletePendingPayment(deletePendingPaymentRequest);

				// Kept outside the loop so the status poll after it runs only when at least one
				// delete response arrived.
				deletePendingPaymentResult = result.Result;

				if (result.Result != null)
				{
					if (deletePendingPaymentResult.RequestStatus == REQUEST_ACK)
					{
						switch (deletePendingPaymentResult.PaymentStatus)
						{
							case DELETE_PAYMENT_COMPLETED:

								LogInformation($"Payment ID: {uniqueTransactionId}, deleted");

								tryCancellation = false;
								paymentDeleted = true;
								break;
							// In progress: the loop stays active and sends the same delete request
							// again after the poll delay.
							case DELETE_PAYMENT_IN_PROGRESS:

								LogInformation($"Payment ID: {uniqueTransactionId}, delete in progress");
								break;
							// Code 3 is logged as already cancelled and counted as deleted, the
							// same as code 1.
							case DELETE_PAYMENT_CANNOT_CANCEL:

								LogInformation($"Payment ID: {uniqueTransactionId} is cancelled");

								tryCancellation = false;
								paymentDeleted = true;

								break;
							// Code 4 stops retrying and leaves paymentDeleted false.
							case DELETE_PAYMENT_CANNOT_RETURN:

								LogError($"Payment ID: {uniqueTransactionId}, cannot return amount");

								tryCancellation = false;
								break;
							// Unknown codes keep retrying until the timeout below stops the loop.
							default:

								break;
						}
					}
					else
					{
						LogError($"DeletePendingPayment ID: {uniqueTransactionId} failed. Device returned NACK");

						tryCancellation = false;
					}
				}
				else
				{
					LogError($"DeletePendingPayment ID: {uniqueTransactionId} failed. Result is null");

					tryCancellation = false;
				}

				// Checked only while retrying is still wanted. With 10 seconds, a delete still in
				// progress after 10000 ms is abandoned as not deleted.
				if (tryCancellation && (DateTime.Now - deleteStartTime).TotalMilliseconds > (_machinePoolTimeoutSeconds * 1000))
				{
					LogError($"DeletePendingPayment ID: {uniqueTransactionId} failed. Timeout");

					tryCancellation = false;
				}

				if (tryCancellation)
				{
					Thread.Sleep(_poolingTimeoutMs);
				}
				else
				{
					break;
				}
			}

			// The out response is filled only when a delete response arrived and the follow-up
			// poll succeeded. Otherwise it stays null.
			if (deletePendingPaymentResult != null)
			{
				var poolRequest = new VnePoolPaymentStatusRequest
				{
					UniqueTransactionId = uniqueTransactionId,
					OperatorName = operatorName,
				};

				var poolResult = client.PoolPaymentStatus(poolRequest);

				if (poolResult.Result != null)
				{
					paymentStatusResponse = poolResult.Result;
				}
				else
				{
					LogError($"Get status of deleted payment ID: {uniqueTransactionId} failed.");
				}
			}

			return paymentDeleted;
		}

		/// <summary>
		/// Returns true when the list call succeeds and every listed payment is deleted, including
		/// when the list is null or empty. A failed list call or the first failed delete returns
		/// false. A failed delete ends the loop, so the payments after it are not attempted.
		/// </summary>
		private bool ClearPendingPayments(VnePaymentMachineClient client, string operatorName)
		{
			var listPendingRequest = new VneListPendingPaymentsRequest
			{
				OperatorName = operatorName
			};

			var listPendingResult = client.ListPendingPayments(listPendingRequest);

			var allDeleted = true;

			if (listPendingResult.Result != null)
			{
				// Entries are key/value pairs. Each entry's Value is used as the transaction id to
				// delete.
				var pendingList = listPendingResult.Result.PendingList;

				if (pendingList != null && pendingList.Any())
				{
					LogInformation($"There are {pendingList.Count} pending payments. TransactionIds: [{string.Join(",", pendingList.Values)}]");

					foreach (var pending in pendingList)
					{
						var uniqueTransactionId = pending.Value;

						LogInformation($"Trying to delete pending payment ID: {uniqueTransactionId}");

						VnePoolPaymentStatusResponse paymentStatusResponse = null;
						
						// Overwritten on each pass. Any true value is followed by another pass, so
						// after the loop it holds false only when the loop stopped early.
						allDeleted = DeletePendingPayment(uniqueTransactionId, client, operatorName, out paymentStatusResponse);

						if (!allDeleted)
						{
							break;
						}
					}
				}
			}
			else
			{
				LogError($"ClearPendingPayments. Error: {listPendingResult.ErrorMessage}");

				allDeleted = false;
			}

			return allDeleted;
		}

		/// <summary>
		/// Reads three named settings. The operator name changes only when a non-blank value is
		/// present. The two timing values fall back to 500 ms and 10 s unless a positive
		/// DecimalValue is set, so both fields are always positive afterwards.
		/// </summary>
		private void SetConfiguration(IEnumerable<PosCustomConfiguration> posCustomConfigurations)
		{
			// FirstOrDefault takes the first entry with this name, so later duplicates are
			// ignored.
			var operatorConfiguration = posCustomConfigurations
				.FirstOrDefault(p => p.Name == OperatorNameKey);
			
			if (operatorConfiguration != null && !string.IsNullOrWhiteSpace(operatorConfiguration.StringValue))
			{
				_operatorName = operatorConfiguration.StringValue;
			}

			var poolTimeoutConfiguration = posCustomConfigurations
				.FirstOrDefault(p => p.Name == PoolingTimeoutMsKey);
			
			if (poolTimeoutConfiguration != null && poolTimeoutConfiguration.DecimalValue.HasValue && poolTimeoutConfiguration.DecimalValue.Value > 0)
			{
				// The cast truncates: 750.9 gives 750 ms.
				_poolingTimeoutMs = (int)poolTimeoutConfiguration.DecimalValue.Value;
			}
			else
			{
				_poolingTimeoutMs = 500;
			}

			var machineTimeoutConfiguration = posCustomConfigurations
				.FirstOrDefault(p => p.Name == MachinePoolTimeoutSecondsKey);
			
			if (machineTimeoutConfiguration != null && machineTimeoutConfiguration.DecimalValue.HasValue && machineTimeoutConfiguration.DecimalValue.Value > 0)
			{
				// Also truncated: 2.5 gives 2 seconds, which callers multiply by 1000 for a 2000
				// ms limit.
				_machinePoolTimeoutSeconds = (int)machineTimeoutConfiguration.DecimalValue.Value;
			}
			else
			{
				_machinePoolTimeoutSeconds = 10;
			}

			// The operator name is written to the log together with both timing values.
			LogInformation($"Configuration: operatorName={_operatorName}, poolingTimeoutMs={_poolingTimeoutMs}, machinePoolTimeoutSeconds={_machinePoolTimeoutSeconds}");
		}
	}
}
