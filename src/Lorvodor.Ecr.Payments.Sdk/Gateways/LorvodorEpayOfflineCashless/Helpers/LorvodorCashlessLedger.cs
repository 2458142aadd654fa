/*
 * Parses a semicolon-separated list of card ledger records into LorvodorCashlessLedger objects,
 * one per record of five comma-separated fields. Malformed records are logged through the optional
 * logger delegate and skipped, so the result holds only the records that parsed.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LorvodorCashlessLedger
    {

        public Int32 DayOfMonth { get; set; }
        public Int32 Hour { get; set; }
        public Int32 Minute { get; set; }
        public Decimal Amount { get; set; }
        public Int32 TerminalId { get; set; }

        /// <summary>
        /// Example: "15,9,30,1250,7;3,18,5,200,2" yields two entries, the first with DayOfMonth 15,
        /// Hour 9, Minute 30, Amount 12.50 and TerminalId 7. Null input throws inside the outer
        /// try, is logged, and an empty array is returned, so parse errors are logged rather than
        /// thrown.
        /// </summary>
        public static LorvodorCashlessLedger[] FromString(string input, EcrSdkLogFactory logger)
        {
            List<LorvodorCashlessLedger> ret = new List<LorvodorCashlessLedger>();
            try
            {
                var parts = input.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 0)
                {
                    return ret.ToArray();
                }
                else
                {
                    foreach (var p in parts)
                    {
                        try
                        {
                            // Empty fields are dropped, so "15,,30,1250,7" shifts later fields
                            // left and fails on the missing fifth field. Fields beyond the fifth
                            // are ignored. Numbers are parsed with the current culture.
                            var detailParts = p.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            ret.Add(new LorvodorCashlessLedger()
                            {
                                DayOfMonth = Int32.Parse(detailParts[0]),
                                Hour= Int32.Parse(detailParts[1]),
                                Minute = Int32.Parse(detailParts[2]),
                                Amount = decimal.Parse(detailParts[3]) / 100M,
                                TerminalId = Int32.Parse(detailParts[4])
                            });
                        }
                        catch (Exception ex)
                        {
                            if (logger != null)
                            {
                                logger(Enums.EcrSdkLogLevel.Error, ex.Message, null, ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger(Enums.EcrSdkLogLevel.Error, ex.Message, null, ex);
                }
            }
            return ret.ToArray();
        }
    }
}
