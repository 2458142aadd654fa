// Stand-in for VoucherImageDll.VoucherImageClient (Trilix digital-goods voucher library, not served by any registry):
// only the members the SDK's TrilixDigitalGoodsPaymentGateway calls. It does the voucher service's part plainly from its
// inputs (no protocol of the maker's): a purchase of type "M" issues a voucher (serial number, PIN and ticket text
// computed from the voucher id and denomination); a cancel takes back a voucher whose serial number this stand-in issued
// for the same voucher id and denomination and returns the cancel ticket. Rules: a type other than "M" answers 001;
// an empty voucher id 007; a denomination that is not a positive whole number of cents 021; a denomination whose cents
// are 99 answers 084 (no voucher in storage); a cancel of an unknown serial number 020.
using System;
using System.Globalization;
using VoucherImageDll.Domain;

namespace VoucherImageDll
{
    public class VoucherImageClient
    {
        static long _transactionId = (long)(DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalSeconds;

        public VoucherImagePurchaseResponse VoucherImagePurchase(string username, string type, string voucherId, string denomination, string reference)
        {
            var response = new VoucherImagePurchaseResponse { TransactionId = NextTransactionId() };
            response.ResponseCode = Check(type, voucherId, denomination);
            if (response.ResponseCode != ResponseCodes.Successful)
                return response;
            response.ProductSerialNumber = Serial(voucherId, denomination) + response.TransactionId;
            var pin = ((uint)response.ProductSerialNumber.GetHashCode() % 100000000).ToString("0000 0000");
            response.Ticket = string.Join("\r\n", "VOUCHER " + voucherId, "Value: " + Money(denomination), "PIN: " + pin,
                "Serial: " + response.ProductSerialNumber, "Sold by: " + username, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            return response;
        }

        public VoucherImageCancelResponse VoucherImageCancel(string username, string type, string voucherId, string denomination, string productSerialNumber, string reference)
        {
            var response = new VoucherImageCancelResponse { TransactionId = NextTransactionId() };
            response.ResponseCode = Check(type, voucherId, denomination);
            if (response.ResponseCode != ResponseCodes.Successful)
                return response;
            if (string.IsNullOrEmpty(productSerialNumber) || !productSerialNumber.StartsWith(Serial(voucherId, denomination)))
            {
                response.ResponseCode = ResponseCodes.CancelTicketDoesNotExist;
                return response;
            }
            response.ProductSerialNumber = productSerialNumber;
            response.Ticket = string.Join("\r\n", "CANCELLED VOUCHER " + voucherId, "Value: -" + Money(denomination),
                "Serial: " + productSerialNumber, "Cancelled by: " + username, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            return response;
        }

        public bool PrintVoucherCancelImage(string ticket)
        {
            if (string.IsNullOrEmpty(ticket))
                return false;
            Console.Error.WriteLine(ticket);
            return true;
        }

        static string Check(string type, string voucherId, string denomination)
        {
            if (type != "M")
                return ResponseCodes.InvalidRequest;
            if (string.IsNullOrEmpty(voucherId))
                return ResponseCodes.InvalidProductSelected;
            if (!int.TryParse(denomination, NumberStyles.None, CultureInfo.InvariantCulture, out var cents) || cents <= 0)
                return ResponseCodes.BadInputParameter;
            return cents % 100 == 99 ? ResponseCodes.NoVoucherInStorage : ResponseCodes.Successful;
        }

        static string Serial(string voucherId, string denomination) => voucherId + "-" + denomination + "-";

        static string Money(string denomination) => (int.Parse(denomination, CultureInfo.InvariantCulture) / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        static string NextTransactionId() => System.Threading.Interlocked.Increment(ref _transactionId).ToString(CultureInfo.InvariantCulture);
    }
}
