/*
 * Exception that carries only a message, passed unchanged to the base Exception.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Exceptions
{
	public class EcrSdkException : Exception
	{
		public EcrSdkException (string message) : base(message) { }
	}
}
