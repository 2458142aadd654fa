/*
 * Wraps one payment gateway built by a factory and exposes its operations through COM-facing
 * request and response models, which ComMapper converts in both directions around each gateway
 * call. SetPaymentGateway must run, either directly or through the three-argument constructor,
 * before any operation, or the gateway calls fail on a null field. The gateway's log entries and
 * device events are buffered in two lists. Logs build up until ClearLogs. Events are handed out
 * and removed by PopEvents. The capability properties look up the current gateway type in the
 * supported and test gateway lists.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Com
{
	public class ComPaymentGatewayAdapter
	{
		/// <summary>
		/// Stays null until SetPaymentGateway runs; each later call replaces it.
		/// </summary>
		private PaymentGatewayBase _paymentGateway;
		private readonly SafeList<EcrSdkLog> _logs;
		private readonly SafeList<Com.Models.EcrDeviceEvent> _events;

		public ComPaymentGatewayAdapter()
		{
			_logs = new SafeList<EcrSdkLog>();
			_events = new SafeList<Com.Models.EcrDeviceEvent>();
			// This is a process-wide setting, so it affects every ServicePointManager-based
			// connection in the host, not just this adapter's.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		}

		/// <summary>
		/// Chains to the parameterless constructor so the lists and TLS setting exist before the
		/// gateway is created and its logger and event handler start adding to them.
		/// </summary>
		public ComPaymentGatewayAdapter(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode) : this()
		{
			SetPaymentGateway(paymentGatewayType, countryCode, isDebugMode);
		}

		/// <summary>
		/// The log and event lists are not cleared here, so entries collected under a previous
		/// gateway remain after switching.
		/// </summary>
		public void SetPaymentGateway(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode)
		{
			var factory = new PaymentGatewayFactory();

			_paymentGateway = factory.CreatePaymentGateway(paymentGatewayType, countryCode, isDebugMode);
			// The timestamp is taken in local time when the entry is recorded, and the exception
			// is flattened to its message and stack trace, both null when none is passed.
			_paymentGateway.Logger = new EcrSdkLogFactory((logLevel, logMessage, logObject, logException) => {
				_logs.Add(new EcrSdkLog {DateTime = DateTime.Now, Level = logLevel, Message = logMessage, LogObject = logObject, ExceptionMessage = logException?.Message, StackTrace = logException?.StackTrace });
			});

			// listen for events from device
			_paymentGateway.Subscribe<Helpers.Events.EcrDeviceEvent>(e => {
				// The success flag is ignored, so an event whose type has no mapping is still
				// recorded, with whatever value TryMap leaves in type.
				EnumExtensions.TryMap(e.Type, out Com.Models.EcrDeviceEventType type);

				_events.Add(new Com.Models.EcrDeviceEvent
				{

					EventId = e.EventId,
					Timestamp = e.Timestamp,
					Type = type,
					Message = e.Message,
				});
			});
		}

		public AuthorizeResponse Authorize(AuthorizeRequest request)
		{
			// Every operation below follows this shape: map the COM request, call the gateway, map
			// the gateway's response back.
			return ComMapper.MapToResponse(_paymentGateway.Authorize(ComMapper.MapToRequest(request)));
		}

		public CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.CancelTransaction(ComMapper.MapToRequest(request)));
		}

		public CardStatusResponse CardStatus(CardStatusRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.CardStatus(ComMapper.MapToRequest(request)));
		}

		public CashierSignInResponse CashierSignIn(CashierSignInRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.CashierSignIn(ComMapper.MapToRequest(request)));
		}

		public CashoutResponse Cashout(CashoutRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.Cashout(ComMapper.MapToRequest(request)));
		}

		public CloseDayResponse CloseDay(CloseDayRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.CloseDay(ComMapper.MapToRequest(request)));
		}

		public TopUpResponse TopUp(TopUpRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.TopUp(ComMapper.MapToRequest(request)));
		}

		public InitializeResponse Initialize(InitializeRequest request)
		{
			return ComMapper.MapToResponse(_paymentGateway.Initialize(ComMapper.MapToRequest(request)));
		}

		public PaymentGatewayType GetPaymentGatewayType()
		{
			return _paymentGateway.PaymentGatewayType;
		}

		/// <summary>
		/// Returns its argument unchanged without touching the gateway, so it works even before
		/// SetPaymentGateway.
		/// </summary>
		public string Echo(string message)
		{
			return message;
		}

		public EcrSdkLog[] FetchLogs()
		{
			var logs = _logs.GetAll();
			return logs?.ToArray();
		}

		public string FetchJsonLogs()
		{
			// Serializes the current log entries without removing them, the same as FetchLogs.
			return JsonConvert.SerializeObject(_logs.GetAll());
		}

		public void ClearLogs()
		{
			_logs.Clear();
		}

		/// <summary>
		/// This and the three capability properties below return false when there is no gateway or
		/// no matching info.
		/// </summary>
		public bool HasSeparateSlipForMerchant
		{
			get
			{
				var pgi = GetPaymentGatewayInfo();

				return pgi != null && pgi.HasSeparateSlipForMerchant;
			}
		}

		public bool PrintSlipOnPosTerminal
		{
			get
			{
				var pgi = GetPaymentGatewayInfo();

				return pgi != null && pgi.PrintSlipOnPosTerminal;
			}
		}

		public bool IsCloseDayAndShiftSupported
		{
			get
			{
				var pgi = GetPaymentGatewayInfo();

				return pgi != null && pgi.IsCloseDayAndShiftSupported;
			}
		}

		public bool IsInitializeSupported
		{
			get
			{
				var pgi = GetPaymentGatewayInfo();

				return pgi != null && pgi.IsInitializeSupported;
			}
		}

		/// <summary>
		/// Covers only the production list, whereas GetPaymentGatewayInfo also searches the test
		/// gateways.
		/// </summary>
		public Com.Models.PaymentGatewayInfo[] PaymentGateways => SupportedPaymentGateways.PaymentGateways.Select(p => ComMapper.MapToComModel(p)).ToArray();

		public Com.Models.PaymentGatewayInfo GetPaymentGatewayInfo()
		{
			if (_paymentGateway == null) return null;

			try
			{
				var paymentType = _paymentGateway.PaymentGatewayType;

				// Production gateways are searched before test ones and the first type match wins.
				// When there is no match, null is passed to MapToComModel, and any exception is
				// turned into a null result.
				return ComMapper.MapToComModel(SupportedPaymentGateways.PaymentGateways.Concat(SupportedPaymentGateways.TestPaymentGateways).FirstOrDefault(p => p.Type == paymentType));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public string GetPaymentGatewayInfoJson()
		{
			if (_paymentGateway == null) return null;

			try
			{
				var paymentType = _paymentGateway.PaymentGatewayType;

				// Same lookup as GetPaymentGatewayInfo, returned as JSON, or null when there is no
				// gateway or the lookup throws.
				return JsonConvert.SerializeObject(ComMapper.MapToComModel(SupportedPaymentGateways.PaymentGateways.Concat(SupportedPaymentGateways.TestPaymentGateways).FirstOrDefault(p => p.Type == paymentType)));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public string GetPaymentGatewaysInfoJson()
		{
			return JsonConvert.SerializeObject(PaymentGateways);
		}

		public List<Com.Models.EcrDeviceEvent> PopEvents()
		{
			// Takes the buffered events and removes them from the buffer.
			return _events.GetAndRemoveAll();
		}

		public string PopEventsJson()
		{
			return JsonConvert.SerializeObject(PopEvents());
		}
	}
}
