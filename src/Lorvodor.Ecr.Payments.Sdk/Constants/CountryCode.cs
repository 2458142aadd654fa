/*
 * String constants whose values equal their own names, so code can compare against fixed strings.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Constants
{
	public class CountryCode
	{
		public const string HR = "HR";
		public const string FBIH = "FBIH";
		public const string SLO = "SLO";
		public const string SYVAFEN = "SYVAFEN";
		public const string CG = "CG";
		public const string CZ = "CZ";
		public const string SK = "SK";
	}
}
