using System;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
	public static class PrinterHelper
	{
		public static string FormatVersion(string version)
		{
			Version ver;
			if (version == null || !System.Version.TryParse(version, out ver))
			{
				return "";
			}

			return $"{ver.Major}.{ver.Minor}.{ver.Build}.{(ver.Revision > 0 ? ver.Revision : 0)}";
		}
	}
}
