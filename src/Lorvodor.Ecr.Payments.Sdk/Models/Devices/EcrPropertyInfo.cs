/*
 * Pairs a reflected PropertyInfo with an EcrFieldAttribute value so both can be handled together.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using System;
using System.Reflection;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Devices
{
	public class EcrPropertyInfo
	{
		public EcrFieldAttribute Attribute { get; set; }
		public PropertyInfo PropertyInfo { get; set; }
	}
}
