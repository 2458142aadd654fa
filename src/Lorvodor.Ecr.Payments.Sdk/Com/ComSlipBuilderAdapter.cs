/*
 * Builds receipt slips for a chosen payment gateway type. It holds one slip builder created by a
 * factory and converts COM requests and responses around each BuildSlip call with ComMapper.
 * SetPaymentGateway must run before BuildSlip.
 */
using System.Net;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Constants;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Com
{
	public class ComSlipBuilderAdapter
	{
		private SlipBuilderBase _slipBuilder;

		public ComSlipBuilderAdapter()
		{
			// Changes the protocol setting for the whole process.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one does not set the TLS protocols.
		/// </summary>
		public ComSlipBuilderAdapter(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode)
		{
			SetPaymentGateway(paymentGatewayType, countryCode, isDebugMode);
		}

		/// <summary>
		/// False until a slip builder has been set.
		/// </summary>
		public bool HasSeparateSlipForMerchant => _slipBuilder != null && _slipBuilder.HasSeparateSlipForMerchant;

		public void SetPaymentGateway(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode)
		{
			var factory = new SlipBuilderFactory();
			_slipBuilder = factory.CreateSlipBuilder(paymentGatewayType, countryCode, isDebugMode);
		}

		public BuildSlipResponse BuildSlip(BuildSlipRequest request)
		{
			// Same map, call, map pattern as the gateway adapter.
			return ComMapper.MapToResponse(_slipBuilder.BuildSlip(ComMapper.MapToRequest(request)));
		}
	}
}
