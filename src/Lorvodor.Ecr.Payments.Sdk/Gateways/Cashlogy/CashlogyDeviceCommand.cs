/*
 * Three device commands, Initialize, Close and BackOffice, valued 0 to 2.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy
{
  public enum CashlogyDeviceCommand
  {
    Initialize,
    Close,
    BackOffice,
  }
}
