
/*
 * Forwards the country code and debug flag to the base slip builder and always reports a separate
 * merchant slip.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public partial class TestSlipBuilder : SlipBuilderBase
    {
        public TestSlipBuilder(string countryCode, bool isDebugMode = false) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Fixed at true, whatever the country code or debug mode.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => true;
    }
}
