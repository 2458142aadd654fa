/*
 * Fixed SDK settings: a client version string and the start date for a tax calculation.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Constants
{
	public class PaymentSdkConfiguration
	{
		public const string CLIENT_VERSION = "2.113.4.0";

		public static readonly DateTime NEW_TAX_CALCULATION_START_DATE = new DateTime(2017, 1, 1);
	}
}
