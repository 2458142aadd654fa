// Stand-in for tk_eft.DriverConstants (SIX v1 EFT driver, not served by any registry): the DCC modes the SDK names in its
// logs (looked up by the "EFT_DCC" prefix) and the result codes this stand-in answers with.
namespace tk_eft
{
    public static class DriverConstants
    {
        public const int EFT_DCC_NONE = 0;
        public const int EFT_DCC_QUERY = 1;
        public const int EFT_DCC_AVAILABLE = 2;
        public const int EFT_DCC_ACCEPTED = 3;
        public const int EFT_DCC_REJECTED = 4;

        public const int EFT_OK = 0;
        public const int EFT_ERR_TIMEOUT = 101;
        public const int EFT_ERR_NOT_CONNECTED = 201;
        public const int EFT_ERR_NOT_OPEN = 202;
        public const int EFT_ERR_NO_TRANSACTION = 301;
        public const int EFT_ERR_DECLINED = 603;
        public const int EFT_ERR_CANCELLED = 604;
        public const int EFT_ERR_UNKNOWN_REFERENCE = 607;
    }
}
