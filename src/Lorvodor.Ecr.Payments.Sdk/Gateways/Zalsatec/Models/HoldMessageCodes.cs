using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models
{
    /// <summary>
    /// Progress codes run from "50" to "60", apart from the "00" to "22" error codes, so the two
    /// sets never share a value.
    /// </summary>
    public class HoldMessageCodes
    {
        public const string PleaseWait = "50";      /*Processing, please wait*/
        public const string InsertCard = "51";      /*Insert a card*/
        public const string RemoveCard = "52";      /*Remove a card*/
        public const string SwipeCard = "53";       /*Swipe a card*/
        public const string CardInserted = "54";    /*Card inserted*/
        public const string EnterPin = "55";        /*Enter PIN*/
        public const string PinOk = "56";           /*PIN OK*/
        public const string HostComm = "57";        /*Communication with host*/
        public const string InputData = "58";       /*Input data*/
        public const string Canceled = "59";        /*Canceled*/
        public const string PresentCard = "60";     /*Present a card*/
    }
}
