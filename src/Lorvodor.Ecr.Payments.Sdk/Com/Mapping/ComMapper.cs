/*
 * Converts between the flat Com models and messages and the SDK's own models and request/response
 * messages, in both directions. Incoming Com requests go through MapToRequest, which builds the
 * SDK request by mapping each nested piece with the matching MapToModel overload. SDK responses go
 * back through MapToResponse, which maps nested results with MapToComModel. Every method returns
 * null for a null input, so a missing nested object becomes a null property or argument instead of
 * an exception. The methods keep no state, and collection members are mapped with deferred LINQ
 * Select, so their items are converted only when the resulting sequence is enumerated.
 */
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Mapping
{
    /// <summary>
    /// All members are extension methods, and the overload that runs is chosen at compile time from
    /// the static type of the argument. For example, MapToModel(comModel.Product) resolves to the
    /// Product mapping because of that property's type, not its name.
    /// </summary>
    public static class ComMapper
    {
        /// <summary>
        /// Copies the extra-info fields one to one with no conversion. A null source yields null,
        /// which the request mappings below then pass on as a null ExtraInfo argument.
        /// </summary>
        public static Sdk.Models.PaymentGatewayExtraInfo MapToModel(this Com.Models.PaymentGatewayExtraInfo comModel)
        {
            // Null in, null out: the nested calls in the order, transaction and request mappings
            // rely on this to pass through absent objects without their own checks.
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.PaymentGatewayExtraInfo()
            {
                LastInvoiceDateTime = comModel.LastInvoiceDateTime,
                LastTransactionId = comModel.LastTransactionId,
                LorvodorEpayOfflineCashlessEcrData = comModel.LorvodorEpayOfflineCashlessEcrData,
                ForcedTipAmount = comModel.ForcedTipAmount,
                LorvodorEpayPaymentRestriction = comModel.LorvodorEpayPaymentRestriction,
                LorvodorEpayTipConfiguration = comModel.LorvodorEpayTipConfiguration,
                Uid = comModel.Uid
            };
        }

        /// <summary>
        /// Copies the id and the two name fields of a user; nothing is validated, so null or empty
        /// strings pass through unchanged.
        /// </summary>
        public static Sdk.Models.User MapToModel(this Com.Models.User comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.User()
            {
                Id = comModel.Id,
                DisplayName = comModel.DisplayName,
                Name = comModel.Name,
            };
        }

        /// <summary>
        /// Regroups the flat Com device settings into the SDK shape. The common identifiers are
        /// copied, and the transport-specific fields are bundled into a serial or a TCP
        /// configuration object according to InterfaceType.
        /// </summary>
        public static Sdk.Models.PaymentGatewayDeviceConfiguration MapToModel(this Com.Models.PaymentGatewayDeviceConfiguration comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            // Only the configuration matching InterfaceType is built and the other stays null. For
            // example, with InterfaceType Tcp the address and port go into a
            // DeviceTcpConfiguration and SerialConfiguration is null; with a type that is neither
            // Serial nor Tcp, both are null. The serial values are passed positionally, so they
            // must follow the DeviceSerialConfiguration constructor order: port, parity, data
            // bits, baud rate, stop bit, handshake.
            return new Sdk.Models.PaymentGatewayDeviceConfiguration()
            {
                Cashier = comModel.Cashier,
                CashierPassword = comModel.CashierPassword,
                DeviceId = comModel.DeviceId,
                PaymentGatewayType = comModel.PaymentGatewayType,
                TerminalId = comModel.TerminalId,
                InterfaceType = comModel.InterfaceType,
                SerialConfiguration = comModel.InterfaceType == PaymentGatewayInterfaceType.Serial ? new DeviceSerialConfiguration(comModel.SerialDeviceComPort, comModel.SerialDeviceParity, comModel.SerialDeviceDataBits, comModel.SerialDeviceBaudRate, comModel.SerialDeviceStopBit, comModel.SerialDeviceHandshake) : null,
                TcpConfiguration = comModel.InterfaceType == PaymentGatewayInterfaceType.Tcp ? new DeviceTcpConfiguration(comModel.TcpDeviceIpAddress, comModel.TcpDeviceIpPort == 0 ? 0 : comModel.TcpDeviceIpPort) : null
            };
        }

        /// <summary>
        /// The Com side carries only a location name. A Location object is created only when that
        /// name has a non-whitespace character, so null, "" or "   " all give a null Location
        /// rather than one with an empty name.
        /// </summary>
        public static Sdk.Models.POS MapToModel(this Com.Models.POS comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.POS()
            {
                Id = comModel.Id,
                Name = comModel.Name,
                Location = !string.IsNullOrWhiteSpace(comModel.LocationName) ? new Sdk.Models.Location() { Name = comModel.LocationName } : null,
            };
        }

        /// <summary>
        /// Copies one named custom setting with its several typed value slots; every slot is copied
        /// as it is, whether set or not.
        /// </summary>
        public static Sdk.Models.PosCustomConfiguration MapToModel(this Com.Models.PosCustomConfiguration comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.PosCustomConfiguration()
            {
                Name = comModel.Name,
                Blob = comModel.Blob,
                DateTimeValue = comModel.DateTimeValue,
                DecimalValue = comModel.DecimalValue,
                StringValue = comModel.StringValue
            };
        }

        /// <summary>
        /// PaymentMethod maps in both directions over the same three fields, so a round trip
        /// through MapToModel and MapToComModel keeps Id, Name and Type.
        /// </summary>
        public static Sdk.Models.PaymentMethod MapToModel(this Com.Models.PaymentMethod comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.PaymentMethod()
            {
                Id = comModel.Id,
                Name = comModel.Name,
                Type = comModel.Type
            };
        }

        /// <summary>
        /// Used for the two payment methods nested in a transaction when it is sent back to the Com
        /// side.
        /// </summary>
        public static Com.Models.PaymentMethod MapToComModel(this Sdk.Models.PaymentMethod model)
        {
            if (model == null)
            {
                return null;
            }

            return new Com.Models.PaymentMethod()
            {
                Id = model.Id,
                Name = model.Name,
                Type = model.Type,
            };
        }

        /// <summary>
        /// Copies product identifiers and texts unchanged; it is called from the order-item mapping
        /// for each item's product.
        /// </summary>
        public static Sdk.Models.Product MapToModel(this Com.Models.Product comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.Product()
            {
                Id = comModel.Id,
                Code = comModel.Code,
                Description = comModel.Description,
                ExternalCode = comModel.ExternalCode,
                Name = comModel.Name
            };
        }

        /// <summary>
        /// Quantity and total are copied as given. The product goes through the Product overload,
        /// so an item without a product yields an item whose Product is null.
        /// </summary>
        public static Sdk.Models.OrderItem MapToModel(this Com.Models.OrderItem comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.OrderItem()
            {
                Quantity = comModel.Quantity,
                Total = comModel.Total,
                Product = MapToModel(comModel.Product)
            };
        }

        /// <summary>
        /// Maps the receipt flag and the payment method directly; the item list is wrapped rather
        /// than converted up front.
        /// </summary>
        public static Sdk.Models.Order MapToModel(this Com.Models.Order comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            // OrderItems becomes a deferred Select over the Com items, so nothing is converted
            // here. Each enumeration of the result runs MapToModel again, creates new OrderItem
            // objects and reflects the Com collection as it is at that moment. A null item list
            // gives a null OrderItems, while an empty one gives an empty sequence.
            return new Sdk.Models.Order()
            {
                OrdermanPrintReceipt = comModel.OrdermanPrintReceipt,
                PaymentMethod = MapToModel(comModel.PaymentMethod),
                OrderItems = comModel?.OrderItems?.Select(m => MapToModel(m))
            };
        }

        /// <summary>
        /// Only the SDK-to-Com direction exists for save-order results; they appear only inside the
        /// Authorize and Initialize responses mapped below.
        /// </summary>
        public static Com.Models.SaveOrderResult MapToComModel(this Sdk.Models.SaveOrderResult model)
        {
            if (model == null)
            {
                return null;
            }

            return new Com.Models.SaveOrderResult()
            {
                ErrorMessage = model.ErrorMessage,
                Failed = model.Failed,
                PaymentGatewayAuthorizationMessage = model.PaymentGatewayAuthorizationMessage,
                PaymentGatewayResultCode = model.PaymentGatewayResultCode
            };
        }

        /// <summary>
        /// Copies a payment gateway transaction field by field into the SDK model. The two nested
        /// payment methods are converted with the PaymentMethod overload, while all other members,
        /// ExtraInfo and the card fields included, are assigned directly. A field added to the
        /// transaction types has to be added here and in MapToComModel below to travel both ways.
        /// </summary>
        public static Sdk.Models.PaymentGatewayTransaction MapToModel(this Com.Models.PaymentGatewayTransaction comModel)
        {
            if (comModel == null)
            {
                return null;
            }

            return new Sdk.Models.PaymentGatewayTransaction()
            {
                AccountingDate = comModel.AccountingDate,
                LinkedTransaction = comModel.LinkedTransaction,
                IsDCC = comModel.IsDCC,
                InvoiceGuid = comModel.InvoiceGuid,
                Id = comModel.Id,
                ForeignCurrency = comModel.ForeignCurrency,
                ExtraInfo = comModel.ExtraInfo,
                EncryptedPAN = comModel.EncryptedPAN,
                EcrSequence = comModel.EcrSequence,
                DCCStanNbr = comModel.DCCStanNbr,
                DccNote = comModel.DccNote,
                DccExchangeRate = comModel.DccExchangeRate,
                AccountingPeriod = comModel.AccountingPeriod,
                AcquirerName = comModel.AcquirerName,
                ActId = comModel.ActId,
                AID = comModel.AID,
                Amount = comModel.Amount,
                AuthorizationCode = comModel.AuthorizationCode,
                AuthorizationProvider = comModel.AuthorizationProvider,
                Balance = comModel.Balance,
                BrandID = comModel.BrandID,
                CardCompanyName = comModel.CardCompanyName,
                CardDataSource = comModel.CardDataSource,
                CardExpiration = comModel.CardExpiration,
                CardExtraInfo = comModel.CardExtraInfo,
                CardId = comModel.CardId,
                Commission = comModel.Commission,
                Currency = comModel.Currency,
                DateCreated = comModel.DateCreated,
                DateTime = comModel.DateTime,
                DccAmount = comModel.DccAmount,
                PaymentGatewayDeviceId = comModel.PaymentGatewayDeviceId,
                PaymentMethod = MapToModel(comModel.PaymentMethod),
                PosId = comModel.PosId,
                PaymentMethodId = comModel.PaymentMethodId,
                RequiresSignature = comModel.RequiresSignature,
                SelectedPaymentMethod = MapToModel(comModel.SelectedPaymentMethod),
                SelectedPaymentMethodId = comModel.SelectedPaymentMethodId,
                SlipText = comModel.SlipText,
                MerchantSlipText = comModel.MerchantSlipText,
                TerminalId = comModel.TerminalId,
                TipAmount = comModel.TipAmount,
                TopUpFee = comModel.TopUpFee,
                TransactionDisclaimer = comModel.TransactionDisclaimer,
                TransactionGuid = comModel.TransactionGuid,
                TransactionId = comModel.TransactionId,
                TransactionNumber = comModel.TransactionNumber,
                TransactionNumberString = comModel.TransactionNumberString,
                TransactionResult = comModel.TransactionResult,
                TransactionResultInfo = comModel.TransactionResultInfo,
                TransactionSequence = comModel.TransactionSequence,
                TransactionType = comModel.TransactionType,
                UserId = comModel.UserId,
                InstallmentsNumber = comModel.InstallmentsNumber
            };
        }

        /// <summary>
        /// Reverses the mapping above and is used by every response mapping that carries a
        /// transaction. The nested payment methods go through MapToComModel, so null methods stay
        /// null.
        /// </summary>
        public static Com.Models.PaymentGatewayTransaction MapToComModel(this Sdk.Models.PaymentGatewayTransaction model)
        {
            if (model == null)
            {
                return null;
            }

            return new Com.Models.PaymentGatewayTransaction()
            {
                AccountingDate = model.AccountingDate,
                AccountingPeriod = model.AccountingPeriod,
                AcquirerName = model.AcquirerName,
                ActId = model.ActId,
                AID = model.AID,
                Amount = model.Amount,
                AuthorizationCode = model.AuthorizationCode,
                AuthorizationProvider = model.AuthorizationProvider,
                Balance = model.Balance,
                BrandID = model.BrandID,
                CardCompanyName = model.CardCompanyName,
                CardDataSource = model.CardDataSource,
                CardExpiration = model.CardExpiration,
                CardExtraInfo = model.CardExtraInfo,
                CardId = model.CardId,
                Commission = model.Commission,
                Currency = model.Currency,
                DateCreated = model.DateCreated,
                DateTime = model.DateTime,
                DccAmount = model.DccAmount,
                DccExchangeRate = model.DccExchangeRate,
                DccNote = model.DccNote,
                DCCStanNbr = model.DCCStanNbr,
                EcrSequence = model.EcrSequence,
                EncryptedPAN = model.EncryptedPAN,
                ExtraInfo = model.ExtraInfo,
                ForeignCurrency = model.ForeignCurrency,
                Id = model.Id,
                InvoiceGuid = model.InvoiceGuid,
                IsDCC = model.IsDCC,
                LinkedTransaction = model.LinkedTransaction,
                MaskedCardId = model.MaskedCardId,
                PaymentGatewayDeviceId = model.PaymentGatewayDeviceId,
                PaymentMethod = MapToComModel(model.PaymentMethod),
                PaymentMethodId = model.PaymentMethodId,
                PosId = model.PosId,
                RequiresSignature = model.RequiresSignature,
                SelectedPaymentMethod = MapToComModel(model.SelectedPaymentMethod),
                SelectedPaymentMethodId = model.SelectedPaymentMethodId,
                SlipText = model.SlipText,
                MerchantSlipText = model.MerchantSlipText,
                TerminalId = model.TerminalId,
                TipAmount = model.TipAmount,
                TopUpFee = model.TopUpFee,
                TransactionDisclaimer = model.TransactionDisclaimer,
                TransactionGuid = model.TransactionGuid,
                TransactionId = model.TransactionId,
                TransactionNumber = model.TransactionNumber,
                TransactionNumberString = model.TransactionNumberString,
                TransactionResult = model.TransactionResult,
                TransactionResultInfo = model.TransactionResultInfo,
                TransactionSequence = model.TransactionSequence,
                TransactionType = model.TransactionType,
                UserId = model.UserId,
                InstallmentsNumber = model.InstallmentsNumber
            };
        }

        /// <summary>
        /// Builds the SDK authorization request through its constructor, so the arguments are
        /// positional and must stay in that constructor's order. Every nested Com object is mapped
        /// first, and a null nested object reaches the constructor as null.
        /// </summary>
        public static Sdk.Messaging.AuthorizeRequest MapToRequest(this Com.Messaging.AuthorizeRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            // The Com amount is wrapped in a nullable decimal, so the SDK request always receives
            // a value; an amount of 0 arrives as 0, never as null. The custom configurations are a
            // deferred Select, mapped only when the SDK side enumerates them.
            return new Sdk.Messaging.AuthorizeRequest(
                new decimal?(comRequest.AuthorizeAmount),
                MapToModel(comRequest.User),
                comRequest.AccountingDate,
                MapToModel(comRequest.DeviceConfiguration),
                MapToModel(comRequest.POS),
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                MapToModel(comRequest.Order),
                MapToModel(comRequest.ExtraInfo),
                comRequest.OverrideEcrAuthorization,
                comRequest.DccUseLocalCurrency,
                comRequest.EcrSequentialNumber);
        }

        /// <summary>
        /// Flattens the SDK authorization response for the Com side. The save-order result and the
        /// transaction are converted with MapToComModel, and CurrentEcrSequentialNumber is copied
        /// unchanged.
        /// </summary>
        public static Com.Messaging.AuthorizeResponse MapToResponse(this Sdk.Messaging.AuthorizeResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.AuthorizeResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                SaveOrderResult = MapToComModel(response.SaveOrderResult),
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction),
                CurrentEcrSequentialNumber = response.CurrentEcrSequentialNumber,
            };
        }

        /// <summary>
        /// The cancel request takes the transaction to cancel as its first constructor argument.
        /// Its argument order differs from the authorization request (configurations come before
        /// POS), so each request constructor has to be matched on its own.
        /// </summary>
        public static Sdk.Messaging.CancelTransactionRequest MapToRequest(this Com.Messaging.CancelTransactionRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            // AccountingDate is not a constructor parameter here. It is set in the object
            // initializer, which runs after the constructor, so the constructor itself cannot see
            // it.
            return new Sdk.Messaging.CancelTransactionRequest(
                MapToModel(comRequest.Transaction),
                MapToModel(comRequest.DeviceConfiguration),
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                MapToModel(comRequest.POS),
                comRequest.UserId,
                comRequest.TerminalId,
                comRequest.PrintOnOrderman,
                comRequest.EcrSequentialNumber,
                MapToModel(comRequest.ExtraInfo)) { AccountingDate = comRequest.AccountingDate };
        }

        /// <summary>
        /// Has the same shape as the other transaction responses: error text, success flag, mapped
        /// transaction and current sequential number.
        /// </summary>
        public static Com.Messaging.CancelTransactionResponse MapToResponse(this Sdk.Messaging.CancelTransactionResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.CancelTransactionResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction),
                CurrentEcrSequentialNumber = response.CurrentEcrSequentialNumber,
            };
        }

        /// <summary>
        /// The card-status constructor takes POS, user, accounting date, configurations, device,
        /// EcrSequentialNumber and extra info, in that order.
        /// </summary>
        public static Sdk.Messaging.CardStatusRequest MapToRequest(this Com.Messaging.CardStatusRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            return new Sdk.Messaging.CardStatusRequest(
                MapToModel(comRequest.POS),
                comRequest.UserId,
                comRequest.AccountingDate,
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                MapToModel(comRequest.DeviceConfiguration),
                comRequest.EcrSequentialNumber,
                MapToModel(comRequest.ExtraInfo));
        }

        /// <summary>
        /// Maps the card-status result back to the Com side, with the transaction converted through
        /// MapToComModel.
        /// </summary>
        public static Com.Messaging.CardStatusResponse MapToResponse(this Sdk.Messaging.CardStatusResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.CardStatusResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction),
                CurrentEcrSequentialNumber = response.CurrentEcrSequentialNumber
            };
        }

        /// <summary>
        /// The sign-in request takes no accounting date, unlike card status and cashout; the
        /// remaining arguments follow the same order as card status.
        /// </summary>
        public static Sdk.Messaging.CashierSignInRequest MapToRequest(this Com.Messaging.CashierSignInRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            return new Sdk.Messaging.CashierSignInRequest(
                MapToModel(comRequest.POS),
                comRequest.UserId,
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                MapToModel(comRequest.DeviceConfiguration),
                comRequest.EcrSequentialNumber,
                MapToModel(comRequest.ExtraInfo));
        }

        /// <summary>
        /// Maps the sign-in result back to the Com side with its transaction and current sequential
        /// number.
        /// </summary>
        public static Com.Messaging.CashierSignInResponse MapToResponse(this Sdk.Messaging.CashierSignInResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.CashierSignInResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction),
                CurrentEcrSequentialNumber = response.CurrentEcrSequentialNumber
            };
        }

        /// <summary>
        /// Cashout also passes the cash payment method, mapped with the PaymentMethod overload and
        /// placed between the device configuration and the sequential number.
        /// </summary>
        public static Sdk.Messaging.CashoutRequest MapToRequest(this Com.Messaging.CashoutRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            return new Sdk.Messaging.CashoutRequest(
                MapToModel(comRequest.POS),
                comRequest.UserId,
                comRequest.AccountingDate,
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                MapToModel(comRequest.DeviceConfiguration),
                MapToModel(comRequest.PaymentMethodCash),
                comRequest.EcrSequentialNumber,
                MapToModel(comRequest.ExtraInfo));
        }

        /// <summary>
        /// Maps the cashout result back to the Com side in the same shape as the other transaction
        /// responses.
        /// </summary>
        public static Com.Messaging.CashoutResponse MapToResponse(this Sdk.Messaging.CashoutResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.CashoutResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction),
                CurrentEcrSequentialNumber = response.CurrentEcrSequentialNumber
            };
        }

        /// <summary>
        /// The close-day request is built from POS, device, configurations, user, terminal and the
        /// print flag only; no sequential number or extra info is passed.
        /// </summary>
        public static Sdk.Messaging.CloseDayRequest MapToRequest(this Com.Messaging.CloseDayRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            return new Sdk.Messaging.CloseDayRequest(
                MapToModel(comRequest.POS),
                MapToModel(comRequest.DeviceConfiguration),
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                comRequest.UserId,
                comRequest.TerminalId,
                comRequest.PrintOnOrderman);
        }

        /// <summary>
        /// For close-day only the error text, success flag and transaction are copied; no
        /// sequential number is mapped.
        /// </summary>
        public static Com.Messaging.CloseDayResponse MapToResponse(this Sdk.Messaging.CloseDayResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.CloseDayResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction)
            };
        }

        /// <summary>
        /// Top-up passes the amount directly, without the nullable wrapping used for authorization.
        /// It is followed by the same POS, user, date, configuration, device, sequence and
        /// extra-info arguments as cashout minus the payment method.
        /// </summary>
        public static Sdk.Messaging.TopUpRequest MapToRequest(this Com.Messaging.TopUpRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            return new Sdk.Messaging.TopUpRequest(
                comRequest.Amount,
                MapToModel(comRequest.POS),
                comRequest.UserId,
                comRequest.AccountingDate,
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)),
                MapToModel(comRequest.DeviceConfiguration),
                comRequest.EcrSequentialNumber,
                MapToModel(comRequest.ExtraInfo));
        }

        /// <summary>
        /// Maps the top-up result back to the Com side, with the transaction and current sequential
        /// number.
        /// </summary>
        public static Com.Messaging.TopUpResponse MapToResponse(this Sdk.Messaging.TopUpResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.TopUpResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PaymentGatewayTransaction = MapToComModel(response.PaymentGatewayTransaction),
                CurrentEcrSequentialNumber = response.CurrentEcrSequentialNumber
            };
        }

        /// <summary>
        /// Initialization needs only the terminal, the device and the configurations. The terminal
        /// id is wrapped in int?, so it is always present, 0 included.
        /// </summary>
        public static Sdk.Messaging.InitializeRequest MapToRequest(this Com.Messaging.InitializeRequest comRequest)
        {
            if (comRequest == null)
            {
                return null;
            }

            return new Sdk.Messaging.InitializeRequest(
            new int?(comRequest.TerminalId),
                MapToModel(comRequest.DeviceConfiguration),
                comRequest.PosCustomConfigurations?.Select(m => MapToModel(m)));
        }

        /// <summary>
        /// The initialization response maps a save-order result instead of a transaction.
        /// </summary>
        public static Com.Messaging.InitializeResponse MapToResponse(this Sdk.Messaging.InitializeResponse response)
        {
            if (response == null)
            {
                return null;
            }

            return new Com.Messaging.InitializeResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                SaveOrderResult = MapToComModel(response.SaveOrderResult)
            };
        }

        /// <summary>
        /// The constructor takes the transaction, location name, row length, graphics flag, copy
        /// flag and configurations, in that order. The transaction is first mapped to the SDK
        /// model.
        /// </summary>
        public static Sdk.Messaging.BuildSlipRequest MapToRequest(this Com.Messaging.BuildSlipRequest request)
        {
            if (request == null)
            {
                return null;
            }

            return new Sdk.Messaging.BuildSlipRequest(
                MapToModel(request.PaymentGatewayTransaction),
                request.PosLocationName,
                request.RowLength,
                request.EnableGraphics,
                request.IsCopy,
                request.PosCustomConfigurations?.Select(m => MapToModel(m)))
            {
                // Recipient type and printer configuration type are set by the initializer after
                // construction, so both must be settable properties on the SDK request.
                SlipRecipientType = request.SlipRecipientType,
                PrinterConfigurationType = request.PrinterConfigurationType,
            };
        }

        /// <summary>
        /// The print document is not mapped field by field. It is serialized to compact JSON with
        /// Formatting.None (no indentation or line breaks) and handed to the Com side as a single
        /// string.
        /// </summary>
        public static Com.Messaging.BuildSlipResponse MapToResponse(this Sdk.Messaging.BuildSlipResponse response)
        {
            if (response == null)
            {
                return null;
            }

            // Serialization happens before the response object is created. If Json.NET throws on
            // the document, the exception leaves this method and no Com response is returned.
            var serializedString = JsonConvert.SerializeObject(response.PrintDocument, Formatting.None);

            return new Com.Messaging.BuildSlipResponse()
            {
                ErrorMessage = response.ErrorMessage,
                Success = response.Success,
                PrintDocument = serializedString
            };
        }

        /// <summary>
        /// Converts gateway capabilities for the Com side. Type is passed as its integer enum
        /// value, and the flags and texts are copied unchanged.
        /// </summary>
        public static Com.Models.PaymentGatewayInfo MapToComModel(this Sdk.Models.PaymentGatewayInfo model)
        {
            if (model == null)
            {
                return null;
            }

            // GetValueOrDefault(-1) turns a missing sequential-number limit into -1 and keeps any
            // set value. For example, a max of 9999 stays 9999, while an unset start value becomes
            // -1, so the Com side sees -1 wherever the SDK has no value.
            return new Com.Models.PaymentGatewayInfo()
            {
                Type = (int)model.Type,
                Name = model.Name,
                Description = model.Description,
                HasSeparateSlipForMerchant = model.HasSeparateSlipForMerchant,
                IsCloseDayAndShiftSupported = model.IsCloseDayAndShiftSupported,
                IsEnabled = model.IsEnabled,
                IsInitializeSupported = model.IsInitializeSupported,
                PrintSlipOnPosTerminal = model.PrintSlipOnPosTerminal,
                WebUrl = model.WebUrl,
                EventsSupported = model.EventsSupported,
                TipSupported = model.TipSupported,
                IsSequentialNumberRequired = model.IsSequentialNumberRequired,
                SequentialNumberMaxValue = model.SequentialNumberMaxValue.GetValueOrDefault(-1),
                SequentialNumberStartValue = model.SequentialNumberStartValue.GetValueOrDefault(-1)
            };
        }

        /// <summary>
        /// Reverses the custom-configuration mapping above, copying the same five members
        /// unchanged.
        /// </summary>
        public static Com.Models.PosCustomConfiguration MapToComModel(this Sdk.Models.PosCustomConfiguration model)
        {
            if (model == null)
            {
                return null;
            }

            return new Com.Models.PosCustomConfiguration()
            {
                Name = model.Name,
                Blob = model.Blob,
                DateTimeValue = model.DateTimeValue,
                DecimalValue = model.DecimalValue,
                StringValue = model.StringValue
            };
        }
    }
}
