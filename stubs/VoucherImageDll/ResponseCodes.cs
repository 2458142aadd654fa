// Stand-in for the response codes of VoucherImageDll (Trilix digital-goods voucher library, not served by any
// registry): the codes this stand-in answers with (the SDK's gateway holds the full table of names).
namespace VoucherImageDll
{
    public static class ResponseCodes
    {
        public const string Successful = "000";
        public const string InvalidRequest = "001";
        public const string InvalidProductSelected = "007";
        public const string CancelTicketDoesNotExist = "020";
        public const string BadInputParameter = "021";
        public const string NoVoucherInStorage = "084";
    }
}
