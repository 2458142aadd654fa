/*
 * Builds receipt slips as an ordered list of print commands. Concrete builders implement BuildSlip
 * and call the protected Build* helpers, and each helper appends one or more commands to the
 * single PrintDocument created in the constructor. That shared document is the only layout state,
 * so the order of the helper calls is the order of rows on the slip. Amounts are formatted with
 * the currency the country settings give for the transaction's accounting date. Logging goes
 * through the replaceable Logger delegate, which starts as a handler that does nothing.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Printing;
using Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lorvodor.Ecr.Payments.Sdk
{
    /// <summary>
    /// Base for slip builders. A builder keeps appending to the same PrintDocument for its whole
    /// life, because PrintDocument is set only in the constructor.
    /// </summary>
    public abstract class SlipBuilderBase
    {
        public const int DEFAULT_ROW_LENGTH = 40;
        /// <summary>
        /// Starts as an empty handler, so the Log* methods call a no-op until a caller assigns a
        /// real Logger.
        /// </summary>
        private EcrSdkLogFactory _logFactory = new EcrSdkLogFactory(delegate (EcrSdkLogLevel logLevel, string logMessage, object logObject, System.Exception logException) { });

        /// <summary>
        /// countryCode is kept and later passed to CountrySettingsFactory by BuildAmount to look up
        /// the currency. It is not checked here.
        /// </summary>
        public SlipBuilderBase(string countryCode, bool isDebugMode = false)
        {
            PrintDocument = new PrintDocument();
            this.CountryCode = countryCode;
            this.IsDebugMode = isDebugMode;
        }

        /// <summary>
        /// Holds at most one handler. The getter throws InvalidOperationException when the stored
        /// delegate has more than one entry in its invocation list. Every Log* method reads this
        /// getter, so after a multicast delegate is assigned, every logging call throws instead of
        /// logging.
        /// </summary>
        public EcrSdkLogFactory Logger
        {
            get
            {
                if (_logFactory != null && _logFactory.GetInvocationList().Length > 1)
                {
                    throw new System.InvalidOperationException("Multicast delegate for EcrSdkLogFactory is not supported.");    
                }

                return _logFactory;
            }
            set
            {
                // No check is made on assignment; a multicast value is rejected only when it is
                // read. Assigning null makes the Log* methods skip logging through their
                // null-conditional calls.
                _logFactory = value;
            }
        }

        protected PrintDocument PrintDocument { get; private set; }

        protected string CountryCode { get; private set; }

        protected bool IsDebugMode { get; private set; }

        public abstract bool HasSeparateSlipForMerchant { get; }

        public abstract BuildSlipResponse BuildSlip(BuildSlipRequest request);

        /// <summary>
        /// Adds a blank line and a dash row, then two centered rows: the localized title from
        /// resources, followed by a fixed English line. A transaction type not named in the switch
        /// gets only the blank line and the dash row.
        /// </summary>
        protected void BuildSlipTitle(PaymentGatewayTransaction transaction)
        {
            PaymentGatewayTransactionType transactionType = transaction.TransactionType;

            BuildNewLine();
            BuildDashRow();

            switch (transactionType)
            {
                case PaymentGatewayTransactionType.Balance:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.BalanceInquiry);
                    BuildCenteredTextRow("Balance");
                    break;
                case PaymentGatewayTransactionType.TopUpAdd:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.TopupTitle);
                    BuildCenteredTextRow("Topup - Authorization info");
                    break;
                case PaymentGatewayTransactionType.Storno:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.CancellationTitle);
                    BuildCenteredTextRow("Cancellation - Authorization info");
                    break;
                case PaymentGatewayTransactionType.Cashout:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.CashoutTitle);
                    BuildCenteredTextRow("Cashout - Authorization info");
                    break;
                // TopUpSale and Sale print the same two title rows.
                case PaymentGatewayTransactionType.TopUpSale:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.SaleTitle);
                    BuildCenteredTextRow("Sale - Authorization info");
                    break;
                case PaymentGatewayTransactionType.TopUpStorno:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.CancelTopupTitle);
                    BuildCenteredTextRow("Cancel Topup - Authorization info");
                    break;
                case PaymentGatewayTransactionType.Sale:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.SaleTitle);
                    BuildCenteredTextRow("Sale - Authorization info");
                    break;
                case PaymentGatewayTransactionType.ActivateCard:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.CardActivation);
                    BuildCenteredTextRow("Card activation");
                    break;
                case PaymentGatewayTransactionType.SixBalance:
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.SixCloseDay);
                    BuildCenteredTextRow("Day-End Closing");
                    break;
            }
        }

        protected void BuildNewLine()
        {
            this.PrintDocument.Commands.Add(new AddNewLine());
        }

        protected void BuildDashRow()
        {
            this.PrintDocument.Commands.Add(new AddDashRowCommand());
        }

        protected void BuildIsCopyMessage()
        {
            this.BuildTextRow(Resources.PaymentGatewayTransaction.SlipCopy, FontType.Regular, null, RowAlign.Center);
            this.BuildDashRow();
        }

        /// <summary>
        /// The table is only created here. It reaches the slip only after it is passed to
        /// BuildTable, so columns or rows can be filled in first.
        /// </summary>
        protected AddTableCommand CreateTable(int width)
        {
            return new AddTableCommand(width);
        }

        protected void BuildTable(AddTableCommand tableCommand)
        {
            this.PrintDocument.Commands.Add(tableCommand);
        }

        protected void BuildTwoColumnRow(string column1, string column2, RowStyle? rowStyle = null)
        {
            this.PrintDocument.Commands.Add(new AddTwoColumnRowCommand(column1, column2, rowStyle));
        }

        protected void BuildImage(byte[] image)
        {
            this.PrintDocument.Commands.Add(new AddImageCommand(image));
        }

        /// <summary>
        /// The defaults give a regular-font, left-aligned row with no row style.
        /// BuildCenteredTextRow builds the same command but fixes the alignment to Center.
        /// </summary>
        protected void BuildTextRow(string text, FontType fontType = FontType.Regular, RowStyle? rowStyle = null, RowAlign rowAlign = RowAlign.Left)
        {
            this.PrintDocument.Commands.Add(new AddTextRowCommand(text) { RowAlign = rowAlign, FontType = fontType, RowStyle = rowStyle });
        }

        protected void BuildTextWithWordWrapCommand(string text, RowAlign rowAlign = RowAlign.Left, RowStyle? rowStyle = null)
        {
            this.PrintDocument.Commands.Add(new AddTextWithWordWrapCommand(text, rowAlign, rowStyle));
        }

        protected void BuildRowsWithWordWrap(string text, RowAlign rowAlign = RowAlign.Left, RowStyle? rowStyle = null)
        {
            this.PrintDocument.Commands.Add(new AddRowsWithWordWrapCommand(text, rowAlign, rowStyle));
        }

        protected void BuildCenteredTextRow(string text, FontType fontType = FontType.Regular, RowStyle? rowStyle = null)
        {
            this.PrintDocument.Commands.Add(new AddTextRowCommand(text) { RowAlign = RowAlign.Center, FontType = fontType, RowStyle = rowStyle });
        }

        /// <summary>
        /// Adds nothing for Balance transactions. For other types it looks up the currency on every
        /// call, using CountryCode and the transaction's AccountingDate. The isCopy argument has no
        /// effect on the output.
        /// </summary>
        protected void BuildAmount(PaymentGatewayTransaction paymentGatewayTransaction, bool isCopy = false)
        {
            if (paymentGatewayTransaction.TransactionType != PaymentGatewayTransactionType.Balance)
            {
                var currency = CountrySettingsFactory.GetCountrySettings(this.CountryCode).GetValuteISO4217(paymentGatewayTransaction.AccountingDate);

                // Tip rows appear only when TipAmount has a value other than zero. Example: Amount
                // 25.00 and TipAmount 5.00 give a bill row of "20.00" and a tip row of "5.00",
                // each followed by the currency, then a blank line. The total row below still
                // shows 25.00.
                if (paymentGatewayTransaction.TipAmount != null && paymentGatewayTransaction.TipAmount != 0m)
                {
                    this.BuildTwoColumnRow(Resources.PaymentGatewayTransaction.BillCaps, string.Format("{0:0.00} {1}", paymentGatewayTransaction.Amount - paymentGatewayTransaction.TipAmount, currency));
                    this.BuildTwoColumnRow(Resources.PaymentGatewayTransaction.TipCaps, string.Format("{0:0.00} {1}", paymentGatewayTransaction.TipAmount, currency));
                    this.BuildNewLine();
                }

                // The label and the value are two separate double-size (X2) rows: the label
                // left-aligned, the value right-aligned. The value is formatted "0.00", so 7.5
                // prints as "7.50".
                this.BuildTextRow(Resources.PaymentGatewayTransaction.AmountCaps + ":", FontType.Regular, RowStyle.X2, RowAlign.Left);
                this.BuildTextRow(string.Format("{0:0.00} {1}", paymentGatewayTransaction.Amount, currency), FontType.Regular, RowStyle.X2, RowAlign.Right);
            }
        }

        /// <summary>
        /// Adds rows only when DccAmount is above zero and the type is not Balance. It prints the
        /// localized label, an English label, and then the amount followed by ForeignCurrency,
        /// large and right-aligned.
        /// </summary>
        protected void BuildDCCAmount(PaymentGatewayTransaction paymentGatewayTransaction, bool isCopy = false)
        {
            if (paymentGatewayTransaction.DccAmount > 0 && paymentGatewayTransaction.TransactionType != PaymentGatewayTransactionType.Balance)
            {
                this.BuildTextRow(Resources.PaymentGatewayTransaction.AmountInForeignCurrency, rowAlign: RowAlign.Left);
                this.BuildTextRow("AMOUNT IN FOREIGN CURRENCY:", rowAlign: RowAlign.Left);
                this.BuildTextRow(string.Format("{0:0.00} {1}", paymentGatewayTransaction.DccAmount, paymentGatewayTransaction.ForeignCurrency), rowStyle: RowStyle.X2, rowAlign: RowAlign.Right);
            }
        }

        /// <summary>
        /// Starts with a blank line. A transaction that requires a signature gets the signature
        /// block. Otherwise the text depends on the card source and the amount, each as a localized
        /// pair, a "---" row and an English pair.
        /// </summary>
        protected void BuildSlipFooter(PaymentGatewayTransaction paymentGatewayTransaction, PrinterConfigurationType printerConfigurationType, bool isCopy = false)
        {
            this.BuildNewLine();
            if (paymentGatewayTransaction.RequiresSignature)
            {
                BuildSlipSignatureRequired(printerConfigurationType);
            }
            else
            {
                // The threshold is compared with the full Amount, tip included. A contactless
                // payment of 45.00 gets the "charge me" text. A contactless payment of 100.00 or
                // 150.00, or any chip or magstripe payment, gets the PIN-authorized text instead.
                if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless && paymentGatewayTransaction.Amount < 100)
                {
                    this.BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccount);
                    this.BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ForRequestedAmount);
                    this.BuildCenteredTextRow("---");
                    this.BuildCenteredTextRow("Please charge me");
                    this.BuildCenteredTextRow("for specified amount");
                }
                else
                {
                    this.BuildCenteredTextRow(Resources.PaymentGatewayTransaction.TransactionAuthorizedByPin);
                    this.BuildCenteredTextRow(Resources.PaymentGatewayTransaction.SignatureNotRequired);
                    this.BuildCenteredTextRow("---");
                    this.BuildCenteredTextRow("Transaction is authorized by PIN");
                    this.BuildCenteredTextRow("signature is not required");
                }
            }
        }

        protected void BuildSpace()
        {
            this.PrintDocument.Commands.Add(new AddSpaceCommand());
        }

        /// <summary>
        /// Prints two centered prompt rows and a double-size third row, then leaves room for a
        /// handwritten signature. The way the room is made depends on the printer configuration.
        /// </summary>
        protected void BuildSlipSignatureRequired(PrinterConfigurationType printerConfigurationType)
        {
            this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPleaseRequiredSignature1);
            this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPleaseRequiredSignature2);

            this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionRequiredSignature3, rowStyle: RowStyle.X2);

            // On a Graphics printer, four space-plus-newline pairs (eight commands) are followed
            // by a dash row under the signature area. On any other configuration, five plain
            // newlines are added and there is no dash row.
            if (printerConfigurationType == PrinterConfigurationType.Graphics)
            {
                this.BuildGraphicPrinterEmptyLine();
                this.BuildGraphicPrinterEmptyLine();
                this.BuildGraphicPrinterEmptyLine();
                this.BuildGraphicPrinterEmptyLine();
                this.BuildDashRow();

            }
            else
            {
                this.BuildNewLine();
                this.BuildNewLine();
                this.BuildNewLine();
                this.BuildNewLine();
                this.BuildNewLine();
            }
        }
        

        /// <summary>
        /// Adds two commands: a space command and then a newline.
        /// </summary>
        protected void BuildGraphicPrinterEmptyLine()
        {
            this.BuildSpace();
            this.BuildNewLine();
        }

        protected void BuildQrCode(string text)
        {
            this.PrintDocument.Commands.Add(new AddQrCodeCommand(text, 4));
        }

        /// <summary>
        /// Cuts str into consecutive pieces of chunkSize characters; the last piece holds whatever
        /// is left. Example: "ABCDEFG" with 3 yields "ABC", "DEF", "G". An empty string yields
        /// nothing. chunkSize must be positive for i to advance. Because this is an iterator, a
        /// null str throws only when the result is enumerated, not when Split is called.
        /// </summary>
        protected IEnumerable<string> Split(string str, int chunkSize)
        {
            for (int i = 0; i < str.Length; i += chunkSize)
                yield return str.Substring(i, Math.Min(chunkSize, str.Length - i));
        }

        /// <summary>
        /// Unlike BuildTwoColumnRow, this passes forceTwoColumns on to the command along with the
        /// row style.
        /// </summary>
        protected void BuildTwoColumnRowSplittableCommand(string column1, string column2, RowStyle? rowStyle = null, bool forceTwoColumns = false)
        {
            this.PrintDocument.Commands.Add(new AddTwoColumnRowSplittableCommand(column1, column2, rowStyle, forceTwoColumns));
        }

        #region Logging

        /// <summary>
        /// Log debug messages to handler that is assigned on Logger. If handler is unassigned,
        /// log messages are just skipped.
        /// </summary>
        /// <param name="logMessage">Text message</param>
        /// <param name="logObject">Object instance for which function is called</param>
        protected void LogDebug(string logMessage, object logObject = null)
        {
            // Logger is read through its getter, so this throws if a multicast delegate was
            // assigned. The exception argument is always null for debug messages.
            Logger?.Invoke(EcrSdkLogLevel.Debug, logMessage, logObject, null);
        }

        /// <summary>
        /// Log info messages to handler that is assigned on Logger. If handler is unassigned,
        /// log messages are just skipped.
        /// </summary>
        /// <param name="logMessage">Text message</param>
        /// <param name="logObject">Object instance for which function is called</param>
        protected void LogInformation(string logMessage, object logObject = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Information, logMessage, logObject, null);
        }

        /// <summary>
        /// Log warning messages to handler that is assigned on Logger. If handler is unassigned,
        /// log messages are just skipped.
        /// </summary>
        /// <param name="logMessage">Text message</param>
        /// <param name="logObject">Object instanse for which function is called</param>
        protected void LogWarning(string logMessage, object logObject = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Warning, logMessage, logObject, null);
        }

        /// <summary>
        /// Log error messages to handler that is assigned on Logger. If handler is unassigned,
        /// log messages are just skipped.
        /// </summary>
        /// <param name="logMessage">Text message</param>
        /// <param name="logObject">Object instance for which function is called</param>
        /// <param name="exception">Exceptione that provokes calling of logger</param>
        protected void LogError(string logMessage, object logObject = null, Exception exception = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, logObject, exception);
        }

        /// <summary>
        /// A call with only a message binds to this overload, because C# prefers the candidate with
        /// no omitted optional parameters. It sends Error with no object and no exception.
        /// </summary>
        protected void LogError(string logMessage)
        {
            Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, null, null);
        }

        /// <summary>
        /// A call with a message and an Exception binds here rather than to the object overload,
        /// since Exception is the more specific parameter type.
        /// </summary>
        protected void LogError(string logMessage, Exception exception = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, null, exception);
        }

        /// <summary>
        /// Log fatal messages to handler that is assigned on Logger. If handler is unassigned,
        /// log messages are just skipped.
        /// </summary>
        /// <param name="logMessage">Text message</param>
        /// <param name="logObject">Object instanse for which function is called</param>
        /// <param name="exception">Exceptione that provokes calling of logger</param>
        protected void LogFatal(string logMessage, object logObject = null, Exception exception = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Fatal, logMessage, logObject, exception);
        }
        #endregion

        /// <summary>
        /// Reads the contactless logo embedded in this SDK assembly under the full manifest
        /// resource name. It returns the file's raw bytes, or null when no resource has that name,
        /// so callers must handle null before calling BuildImage.
        /// </summary>
        protected byte[] GetContactLessLogo()
        {
            var stream = Assembly.GetAssembly(typeof(SlipBuilderBase)).GetManifestResourceStream("Lorvodor.Ecr.Payments.Sdk.Resources.Images.ContactlessLogo.bmp");

            if (stream != null)
            {
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    // The resource stream is copied completely into memory, and ToArray returns
                    // the whole buffer regardless of the stream position.
                    stream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream.ToArray();
                }
            }
            else
            {
                return null;
            }
        }
    }
}
