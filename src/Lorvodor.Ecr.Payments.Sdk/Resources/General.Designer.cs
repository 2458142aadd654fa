namespace Lorvodor.Ecr.Payments.Sdk.Resources
{
    using System;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class General
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal General()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lorvodor.Ecr.Payments.Sdk.Resources.General", typeof(General).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }


        public static string AccountingPeriodText
        {
            get
            {
                return ResourceManager.GetString("AccountingPeriodText", resourceCulture);
            }
        }

        public static string ActionReports
        {
            get
            {
                return ResourceManager.GetString("ActionReports", resourceCulture);
            }
        }

        public static string ActionType
        {
            get
            {
                return ResourceManager.GetString("ActionType", resourceCulture);
            }
        }

        public static string AddCertificate
        {
            get
            {
                return ResourceManager.GetString("AddCertificate", resourceCulture);
            }
        }

        public static string AddCompany {
            get {
                return ResourceManager.GetString("AddCompany", resourceCulture);
            }
        }

        public static string AddStaff {
            get {
                return ResourceManager.GetString("AddStaff", resourceCulture);
            }
        }

        public static string AdjustmentWarehouse {
            get {
                return ResourceManager.GetString("AdjustmentWarehouse", resourceCulture);
            }
        }

        public static string Admin {
            get {
                return ResourceManager.GetString("Admin", resourceCulture);
            }
        }

        public static string AllOrganizations {
            get {
                return ResourceManager.GetString("AllOrganizations", resourceCulture);
            }
        }

        public static string AllPlaces {
            get {
                return ResourceManager.GetString("AllPlaces", resourceCulture);
            }
        }

        public static string AnydeskIdLabel {
            get {
                return ResourceManager.GetString("AnydeskIdLabel", resourceCulture);
            }
        }

        public static string ApplicationTitle {
            get {
                return ResourceManager.GetString("ApplicationTitle", resourceCulture);
            }
        }

        public static string Archive {
            get {
                return ResourceManager.GetString("Archive", resourceCulture);
            }
        }

        public static string ArchivedTables {
            get {
                return ResourceManager.GetString("ArchivedTables", resourceCulture);
            }
        }

        public static string ValtafenNewsExceptionLabel {
            get {
                return ResourceManager.GetString("ValtafenNewsExceptionLabel", resourceCulture);
            }
        }

        public static string ValtafenNewsHttpErrorLabel {
            get {
                return ResourceManager.GetString("ValtafenNewsHttpErrorLabel", resourceCulture);
            }
        }

        public static string Autherization {
            get {
                return ResourceManager.GetString("Autherization", resourceCulture);
            }
        }

        public static string BackgroundSyncEnabled {
            get {
                return ResourceManager.GetString("BackgroundSyncEnabled", resourceCulture);
            }
        }

        public static string Backup {
            get {
                return ResourceManager.GetString("Backup", resourceCulture);
            }
        }

        public static string BaseGroups {
            get {
                return ResourceManager.GetString("BaseGroups", resourceCulture);
            }
        }

        public static string Basis {
            get {
                return ResourceManager.GetString("Basis", resourceCulture);
            }
        }

        public static string Brutto {
            get {
                return ResourceManager.GetString("Brutto", resourceCulture);
            }
        }

        public static string CalcPriceOnStock {
            get {
                return ResourceManager.GetString("CalcPriceOnStock", resourceCulture);
            }
        }

        public static string CancelInvoiceNumberText {
            get {
                return ResourceManager.GetString("CancelInvoiceNumberText", resourceCulture);
            }
        }

        public static string CancelOrderReasons {
            get {
                return ResourceManager.GetString("CancelOrderReasons", resourceCulture);
            }
        }

        public static string CancelReason {
            get {
                return ResourceManager.GetString("CancelReason", resourceCulture);
            }
        }

        public static string CardTerminals {
            get {
                return ResourceManager.GetString("CardTerminals", resourceCulture);
            }
        }

        public static string CashlessReport {
            get {
                return ResourceManager.GetString("CashlessReport", resourceCulture);
            }
        }

        public static string CashReport {
            get {
                return ResourceManager.GetString("CashReport", resourceCulture);
            }
        }

        public static string CentralPos {
            get {
                return ResourceManager.GetString("CentralPos", resourceCulture);
            }
        }

        public static string Certificate {
            get {
                return ResourceManager.GetString("Certificate", resourceCulture);
            }
        }

        public static string Change {
            get {
                return ResourceManager.GetString("Change", resourceCulture);
            }
        }

        public static string ChangePassword {
            get {
                return ResourceManager.GetString("ChangePassword", resourceCulture);
            }
        }

        public static string ChangePasswordTitle {
            get {
                return ResourceManager.GetString("ChangePasswordTitle", resourceCulture);
            }
        }

        public static string ChooseEditTag {
            get {
                return ResourceManager.GetString("ChooseEditTag", resourceCulture);
            }
        }

        public static string ChooseRole {
            get {
                return ResourceManager.GetString("ChooseRole", resourceCulture);
            }
        }

        public static string Client {
            get {
                return ResourceManager.GetString("Client", resourceCulture);
            }
        }

        public static string ClientPrinter {
            get {
                return ResourceManager.GetString("ClientPrinter", resourceCulture);
            }
        }

        public static string ClientRecordDrinkMachineReporter {
            get {
                return ResourceManager.GetString("ClientRecordDrinkMachineReporter", resourceCulture);
            }
        }

        public static string ClientRecordORDERMAN {
            get {
                return ResourceManager.GetString("ClientRecordORDERMAN", resourceCulture);
            }
        }

        public static string ClientRecordORDREMAN {
            get {
                return ResourceManager.GetString("ClientRecordORDREMAN", resourceCulture);
            }
        }

        public static string ClientRecordPOS {
            get {
                return ResourceManager.GetString("ClientRecordPOS", resourceCulture);
            }
        }

        public static string CloseMessage {
            get {
                return ResourceManager.GetString("CloseMessage", resourceCulture);
            }
        }

        public static string Column {
            get {
                return ResourceManager.GetString("Column", resourceCulture);
            }
        }

        public static string ColumnGroupKNUP {
            get {
                return ResourceManager.GetString("ColumnGroupKNUP", resourceCulture);
            }
        }

        public static string Connected {
            get {
                return ResourceManager.GetString("Connected", resourceCulture);
            }
        }

        public static string ControlGroupPOS {
            get {
                return ResourceManager.GetString("ControlGroupPOS", resourceCulture);
            }
        }

        public static string ControlSoldDrinkModul {
            get {
                return ResourceManager.GetString("ControlSoldDrinkModul", resourceCulture);
            }
        }

        public static string CopyPrinter {
            get {
                return ResourceManager.GetString("CopyPrinter", resourceCulture);
            }
        }

        public static string Coverage {
            get {
                return ResourceManager.GetString("Coverage", resourceCulture);
            }
        }

        public static string Currency {
            get {
                return ResourceManager.GetString("Currency", resourceCulture);
            }
        }

        public static string Current {
            get {
                return ResourceManager.GetString("Current", resourceCulture);
            }
        }

        public static string CurrentTurnover {
            get {
                return ResourceManager.GetString("CurrentTurnover", resourceCulture);
            }
        }

        public static string CurrentTurnoverPageTitle {
            get {
                return ResourceManager.GetString("CurrentTurnoverPageTitle", resourceCulture);
            }
        }

        public static string CurrentTurnoverPOSTitle {
            get {
                return ResourceManager.GetString("CurrentTurnoverPOSTitle", resourceCulture);
            }
        }

        public static string DailyTurnover {
            get {
                return ResourceManager.GetString("DailyTurnover", resourceCulture);
            }
        }

        public static string DailyTurnoverTitle {
            get {
                return ResourceManager.GetString("DailyTurnoverTitle", resourceCulture);
            }
        }

        public static string DataAnalysis {
            get {
                return ResourceManager.GetString("DataAnalysis", resourceCulture);
            }
        }

        public static string DataTransfer {
            get {
                return ResourceManager.GetString("DataTransfer", resourceCulture);
            }
        }

        public static string DataTransferFromPOS {
            get {
                return ResourceManager.GetString("DataTransferFromPOS", resourceCulture);
            }
        }

        public static string DataTransferToPOS {
            get {
                return ResourceManager.GetString("DataTransferToPOS", resourceCulture);
            }
        }

        public static string Date {
            get {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }

        public static string DateFrom {
            get {
                return ResourceManager.GetString("DateFrom", resourceCulture);
            }
        }

        public static string DateOfTransfer {
            get {
                return ResourceManager.GetString("DateOfTransfer", resourceCulture);
            }
        }

        public static string DateTo {
            get {
                return ResourceManager.GetString("DateTo", resourceCulture);
            }
        }

        public static string DeliveryNote {
            get {
                return ResourceManager.GetString("DeliveryNote", resourceCulture);
            }
        }

        public static string DeliveryNotesByCustomer {
            get {
                return ResourceManager.GetString("DeliveryNotesByCustomer", resourceCulture);
            }
        }

        public static string DeliveryNotesOverview {
            get {
                return ResourceManager.GetString("DeliveryNotesOverview", resourceCulture);
            }
        }

        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }

        public static string DescriptionGroup {
            get {
                return ResourceManager.GetString("DescriptionGroup", resourceCulture);
            }
        }

        public static string DescriptionGroups {
            get {
                return ResourceManager.GetString("DescriptionGroups", resourceCulture);
            }
        }

        public static string Descriptions {
            get {
                return ResourceManager.GetString("Descriptions", resourceCulture);
            }
        }

        public static string DescriptionsInGroup {
            get {
                return ResourceManager.GetString("DescriptionsInGroup", resourceCulture);
            }
        }

        public static string Discount {
            get {
                return ResourceManager.GetString("Discount", resourceCulture);
            }
        }

        public static string Discounts {
            get {
                return ResourceManager.GetString("Discounts", resourceCulture);
            }
        }

        public static string DocumentLimitMessage {
            get {
                return ResourceManager.GetString("DocumentLimitMessage", resourceCulture);
            }
        }

        public static string DomainRemarisNews {
            get {
                return ResourceManager.GetString("DomainRemarisNews", resourceCulture);
            }
        }

        public static string DomainSettings {
            get {
                return ResourceManager.GetString("DomainSettings", resourceCulture);
            }
        }

        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }

        public static string DownloadCertificate {
            get {
                return ResourceManager.GetString("DownloadCertificate", resourceCulture);
            }
        }

        public static string DrinkMachineControl {
            get {
                return ResourceManager.GetString("DrinkMachineControl", resourceCulture);
            }
        }

        public static string EditCertificate {
            get {
                return ResourceManager.GetString("EditCertificate", resourceCulture);
            }
        }

        public static string EditDocumentDays {
            get {
                return ResourceManager.GetString("EditDocumentDays", resourceCulture);
            }
        }

        public static string EInvoiceProductLink {
            get {
                return ResourceManager.GetString("EInvoiceProductLink", resourceCulture);
            }
        }

        public static string EInvoiceReceive {
            get {
                return ResourceManager.GetString("EInvoiceReceive", resourceCulture);
            }
        }

        public static string EInvoices {
            get {
                return ResourceManager.GetString("EInvoices", resourceCulture);
            }
        }

        public static string EInvoiceSend {
            get {
                return ResourceManager.GetString("EInvoiceSend", resourceCulture);
            }
        }

        public static string EmptyInventoryPrint {
            get {
                return ResourceManager.GetString("EmptyInventoryPrint", resourceCulture);
            }
        }

        public static string EndDate {
            get {
                return ResourceManager.GetString("EndDate", resourceCulture);
            }
        }

        public static string EndTime {
            get {
                return ResourceManager.GetString("EndTime", resourceCulture);
            }
        }

        public static string EnterStock {
            get {
                return ResourceManager.GetString("EnterStock", resourceCulture);
            }
        }

        public static string EnterUsernameAndPassword {
            get {
                return ResourceManager.GetString("EnterUsernameAndPassword", resourceCulture);
            }
        }

        public static string ExternalOrdersStatisticReportName {
            get {
                return ResourceManager.GetString("ExternalOrdersStatisticReportName", resourceCulture);
            }
        }

        public static string ExternalTurnoverReport {
            get {
                return ResourceManager.GetString("ExternalTurnoverReport", resourceCulture);
            }
        }

        public static string ExtraInfoLabel {
            get {
                return ResourceManager.GetString("ExtraInfoLabel", resourceCulture);
            }
        }

        public static string FirstLastInvoiceTime {
            get {
                return ResourceManager.GetString("FirstLastInvoiceTime", resourceCulture);
            }
        }

        public static string FiscalizationCheck {
            get {
                return ResourceManager.GetString("FiscalizationCheck", resourceCulture);
            }
        }

        public static string FiskalCertificateExpiration {
            get {
                return ResourceManager.GetString("FiskalCertificateExpiration", resourceCulture);
            }
        }

        public static string ForPeriod {
            get {
                return ResourceManager.GetString("ForPeriod", resourceCulture);
            }
        }

        public static string From {
            get {
                return ResourceManager.GetString("From", resourceCulture);
            }
        }

        public static string GroupKnups {
            get {
                return ResourceManager.GetString("GroupKnups", resourceCulture);
            }
        }

        public static string GroupNumber {
            get {
                return ResourceManager.GetString("GroupNumber", resourceCulture);
            }
        }

        public static string HandheldTerminal {
            get {
                return ResourceManager.GetString("HandheldTerminal", resourceCulture);
            }
        }

        public static string Hidden {
            get {
                return ResourceManager.GetString("Hidden", resourceCulture);
            }
        }

        public static string Hierarchy {
            get {
                return ResourceManager.GetString("Hierarchy", resourceCulture);
            }
        }

        public static string Home {
            get {
                return ResourceManager.GetString("Home", resourceCulture);
            }
        }

        public static string HotelGuest {
            get {
                return ResourceManager.GetString("HotelGuest", resourceCulture);
            }
        }

        public static string HotelOrdersReview {
            get {
                return ResourceManager.GetString("HotelOrdersReview", resourceCulture);
            }
        }

        public static string HotelTransactionProcessed {
            get {
                return ResourceManager.GetString("HotelTransactionProcessed", resourceCulture);
            }
        }

        public static string HotelTransactionUnprocessed {
            get {
                return ResourceManager.GetString("HotelTransactionUnprocessed", resourceCulture);
            }
        }

        public static string HotelTranscation {
            get {
                return ResourceManager.GetString("HotelTranscation", resourceCulture);
            }
        }

        public static string InactiveParenthesis {
            get {
                return ResourceManager.GetString("InactiveParenthesis", resourceCulture);
            }
        }

        public static string IngredientOf {
            get {
                return ResourceManager.GetString("IngredientOf", resourceCulture);
            }
        }

        public static string IngredientSimulation {
            get {
                return ResourceManager.GetString("IngredientSimulation", resourceCulture);
            }
        }

        public static string InputInvoices {
            get {
                return ResourceManager.GetString("InputInvoices", resourceCulture);
            }
        }

        public static string InputInvoicesMenu {
            get {
                return ResourceManager.GetString("InputInvoicesMenu", resourceCulture);
            }
        }

        public static string InputInvoicesReport {
            get {
                return ResourceManager.GetString("InputInvoicesReport", resourceCulture);
            }
        }

        public static string InputPrice {
            get {
                return ResourceManager.GetString("InputPrice", resourceCulture);
            }
        }

        public static string InputQuantity {
            get {
                return ResourceManager.GetString("InputQuantity", resourceCulture);
            }
        }

        public static string InputValue {
            get {
                return ResourceManager.GetString("InputValue", resourceCulture);
            }
        }

        public static string Integration {
            get {
                return ResourceManager.GetString("Integration", resourceCulture);
            }
        }

        public static string InventoryPrint {
            get {
                return ResourceManager.GetString("InventoryPrint", resourceCulture);
            }
        }

        public static string InventoryQuantity {
            get {
                return ResourceManager.GetString("InventoryQuantity", resourceCulture);
            }
        }

        public static string InventoryStockChanged {
            get {
                return ResourceManager.GetString("InventoryStockChanged", resourceCulture);
            }
        }

        public static string InventoryStockEntered {
            get {
                return ResourceManager.GetString("InventoryStockEntered", resourceCulture);
            }
        }

        public static string Invoice {
            get {
                return ResourceManager.GetString("Invoice", resourceCulture);
            }
        }

        public static string InvoiceCopies {
            get {
                return ResourceManager.GetString("InvoiceCopies", resourceCulture);
            }
        }

        public static string InvoicePull {
            get {
                return ResourceManager.GetString("InvoicePull", resourceCulture);
            }
        }

        public static string InvoicePullMessage {
            get {
                return ResourceManager.GetString("InvoicePullMessage", resourceCulture);
            }
        }

        public static string InvoicesBySolarDate {
            get {
                return ResourceManager.GetString("InvoicesBySolarDate", resourceCulture);
            }
        }

        public static string InvoicesOverview {
            get {
                return ResourceManager.GetString("InvoicesOverview", resourceCulture);
            }
        }

        public static string InvoiceStornoReason {
            get {
                return ResourceManager.GetString("InvoiceStornoReason", resourceCulture);
            }
        }

        public static string Invoicing {
            get {
                return ResourceManager.GetString("Invoicing", resourceCulture);
            }
        }

        public static string IpAddress {
            get {
                return ResourceManager.GetString("IpAddress", resourceCulture);
            }
        }

        public static string IsEnabled {
            get {
                return ResourceManager.GetString("IsEnabled", resourceCulture);
            }
        }

        public static string IsInPdvSystem {
            get {
                return ResourceManager.GetString("IsInPdvSystem", resourceCulture);
            }
        }

        public static string IsMultiSelect {
            get {
                return ResourceManager.GetString("IsMultiSelect", resourceCulture);
            }
        }

        public static string IsSelected {
            get {
                return ResourceManager.GetString("IsSelected", resourceCulture);
            }
        }

        public static string KeyboardGroups {
            get {
                return ResourceManager.GetString("KeyboardGroups", resourceCulture);
            }
        }

        public static string KitchenDisplay {
            get {
                return ResourceManager.GetString("KitchenDisplay", resourceCulture);
            }
        }

        public static string KitchenDisplayConfiguration {
            get {
                return ResourceManager.GetString("KitchenDisplayConfiguration", resourceCulture);
            }
        }

        public static string KitchenDisplayPredefinedProductNote {
            get {
                return ResourceManager.GetString("KitchenDisplayPredefinedProductNote", resourceCulture);
            }
        }

        public static string KitchenDisplayPredefinedProductNoteConfig {
            get {
                return ResourceManager.GetString("KitchenDisplayPredefinedProductNoteConfig", resourceCulture);
            }
        }

        public static string KitchenDisplayProductsTags {
            get {
                return ResourceManager.GetString("KitchenDisplayProductsTags", resourceCulture);
            }
        }

        public static string KitchenDisplayProductTag {
            get {
                return ResourceManager.GetString("KitchenDisplayProductTag", resourceCulture);
            }
        }

        public static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }

        public static string LastPullDate {
            get {
                return ResourceManager.GetString("LastPullDate", resourceCulture);
            }
        }

        public static string LastPushdate {
            get {
                return ResourceManager.GetString("LastPushdate", resourceCulture);
            }
        }

        public static string LiquidationAll {
            get {
                return ResourceManager.GetString("LiquidationAll", resourceCulture);
            }
        }

        public static string LiquidationManager {
            get {
                return ResourceManager.GetString("LiquidationManager", resourceCulture);
            }
        }

        public static string Listed {
            get {
                return ResourceManager.GetString("Listed", resourceCulture);
            }
        }

        public static string LocationName {
            get {
                return ResourceManager.GetString("LocationName", resourceCulture);
            }
        }

        public static string Locations {
            get {
                return ResourceManager.GetString("Locations", resourceCulture);
            }
        }

        public static string LocationSettings {
            get {
                return ResourceManager.GetString("LocationSettings", resourceCulture);
            }
        }

        public static string LocationStock {
            get {
                return ResourceManager.GetString("LocationStock", resourceCulture);
            }
        }

        public static string LocationStockPrint {
            get {
                return ResourceManager.GetString("LocationStockPrint", resourceCulture);
            }
        }

        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }

        public static string Login_User_error {
            get {
                return ResourceManager.GetString("Login_User_error", resourceCulture);
            }
        }

        public static string LoginLogoutTime {
            get {
                return ResourceManager.GetString("LoginLogoutTime", resourceCulture);
            }
        }

        public static string LoginLogoutTimeTitle {
            get {
                return ResourceManager.GetString("LoginLogoutTimeTitle", resourceCulture);
            }
        }

        public static string LoginManagerNoPermission {
            get {
                return ResourceManager.GetString("LoginManagerNoPermission", resourceCulture);
            }
        }

        public static string LoginMobileNoPermission {
            get {
                return ResourceManager.GetString("LoginMobileNoPermission", resourceCulture);
            }
        }

        public static string LogOff {
            get {
                return ResourceManager.GetString("LogOff", resourceCulture);
            }
        }

        public static string MainInventory {
            get {
                return ResourceManager.GetString("MainInventory", resourceCulture);
            }
        }

        public static string ManagerEvents {
            get {
                return ResourceManager.GetString("ManagerEvents", resourceCulture);
            }
        }

        public static string MaterialAccounting {
            get {
                return ResourceManager.GetString("MaterialAccounting", resourceCulture);
            }
        }

        public static string MaterialCard {
            get {
                return ResourceManager.GetString("MaterialCard", resourceCulture);
            }
        }

        public static string MaterialUsage {
            get {
                return ResourceManager.GetString("MaterialUsage", resourceCulture);
            }
        }

        public static string MaterialUsageTitle {
            get {
                return ResourceManager.GetString("MaterialUsageTitle", resourceCulture);
            }
        }

        public static string MenuActions {
            get {
                return ResourceManager.GetString("MenuActions", resourceCulture);
            }
        }

        public static string MenuAddressList {
            get {
                return ResourceManager.GetString("MenuAddressList", resourceCulture);
            }
        }

        public static string MenuAdmin {
            get {
                return ResourceManager.GetString("MenuAdmin", resourceCulture);
            }
        }

        public static string MenuBasics {
            get {
                return ResourceManager.GetString("MenuBasics", resourceCulture);
            }
        }

        public static string MenuConfiguration {
            get {
                return ResourceManager.GetString("MenuConfiguration", resourceCulture);
            }
        }

        public static string MenuInputOutput {
            get {
                return ResourceManager.GetString("MenuInputOutput", resourceCulture);
            }
        }

        public static string MenuMaintenance {
            get {
                return ResourceManager.GetString("MenuMaintenance", resourceCulture);
            }
        }

        public static string MenuPresentationProducts {
            get {
                return ResourceManager.GetString("MenuPresentationProducts", resourceCulture);
            }
        }

        public static string MenuPriceList {
            get {
                return ResourceManager.GetString("MenuPriceList", resourceCulture);
            }
        }

        public static string MenuProducts {
            get {
                return ResourceManager.GetString("MenuProducts", resourceCulture);
            }
        }

        public static string MenuSystem {
            get {
                return ResourceManager.GetString("MenuSystem", resourceCulture);
            }
        }

        public static string MenuTaxes {
            get {
                return ResourceManager.GetString("MenuTaxes", resourceCulture);
            }
        }

        public static string MenuWarehouse {
            get {
                return ResourceManager.GetString("MenuWarehouse", resourceCulture);
            }
        }

        public static string Misc {
            get {
                return ResourceManager.GetString("Misc", resourceCulture);
            }
        }

        public static string MoneyTransaction {
            get {
                return ResourceManager.GetString("MoneyTransaction", resourceCulture);
            }
        }

        public static string MoneyTransactionCashFlow {
            get {
                return ResourceManager.GetString("MoneyTransactionCashFlow", resourceCulture);
            }
        }

        public static string MoneyTransactionPayment {
            get {
                return ResourceManager.GetString("MoneyTransactionPayment", resourceCulture);
            }
        }

        public static string MoneyTransactionPayout {
            get {
                return ResourceManager.GetString("MoneyTransactionPayout", resourceCulture);
            }
        }

        public static string MovableObject {
            get {
                return ResourceManager.GetString("MovableObject", resourceCulture);
            }
        }

        public static string NameGroupKNUP {
            get {
                return ResourceManager.GetString("NameGroupKNUP", resourceCulture);
            }
        }

        public static string Netto {
            get {
                return ResourceManager.GetString("Netto", resourceCulture);
            }
        }

        public static string NetworkConfig {
            get {
                return ResourceManager.GetString("NetworkConfig", resourceCulture);
            }
        }

        public static string NewYearMidnightDate {
            get {
                return ResourceManager.GetString("NewYearMidnightDate", resourceCulture);
            }
        }

        public static string NoOfficeSpace {
            get {
                return ResourceManager.GetString("NoOfficeSpace", resourceCulture);
            }
        }

        public static string NotUsed {
            get {
                return ResourceManager.GetString("NotUsed", resourceCulture);
            }
        }

        public static string NumberOfInvoicesAndItems {
            get {
                return ResourceManager.GetString("NumberOfInvoicesAndItems", resourceCulture);
            }
        }

        public static string OnDate {
            get {
                return ResourceManager.GetString("OnDate", resourceCulture);
            }
        }

        public static string OneClickAccounting {
            get {
                return ResourceManager.GetString("OneClickAccounting", resourceCulture);
            }
        }

        public static string OpenTables {
            get {
                return ResourceManager.GetString("OpenTables", resourceCulture);
            }
        }

        public static string OrdermanStatistic {
            get {
                return ResourceManager.GetString("OrdermanStatistic", resourceCulture);
            }
        }

        public static string OrderStatuses {
            get {
                return ResourceManager.GetString("OrderStatuses", resourceCulture);
            }
        }

        public static string OrganizationName {
            get {
                return ResourceManager.GetString("OrganizationName", resourceCulture);
            }
        }

        public static string Organizations {
            get {
                return ResourceManager.GetString("Organizations", resourceCulture);
            }
        }

        public static string Output {
            get {
                return ResourceManager.GetString("Output", resourceCulture);
            }
        }

        public static string OutputInvoices {
            get {
                return ResourceManager.GetString("OutputInvoices", resourceCulture);
            }
        }

        public static string OutputInvoicesMenu {
            get {
                return ResourceManager.GetString("OutputInvoicesMenu", resourceCulture);
            }
        }

        public static string OutputInvoicesTimeFrameError {
            get {
                return ResourceManager.GetString("OutputInvoicesTimeFrameError", resourceCulture);
            }
        }

        public static string OutputInvoicesTypeError {
            get {
                return ResourceManager.GetString("OutputInvoicesTypeError", resourceCulture);
            }
        }

        public static string OutputQuantity {
            get {
                return ResourceManager.GetString("OutputQuantity", resourceCulture);
            }
        }

        public static string Paid {
            get {
                return ResourceManager.GetString("Paid", resourceCulture);
            }
        }

        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }

        public static string PaymentGatewayConfiguration {
            get {
                return ResourceManager.GetString("PaymentGatewayConfiguration", resourceCulture);
            }
        }

        public static string PaymentMethod {
            get {
                return ResourceManager.GetString("PaymentMethod", resourceCulture);
            }
        }

        public static string PaymentMethods {
            get {
                return ResourceManager.GetString("PaymentMethods", resourceCulture);
            }
        }

        public static string PaymentTransactionOverview {
            get {
                return ResourceManager.GetString("PaymentTransactionOverview", resourceCulture);
            }
        }

        public static string PermanentLocation {
            get {
                return ResourceManager.GetString("PermanentLocation", resourceCulture);
            }
        }

        public static string PointOfIssue {
            get {
                return ResourceManager.GetString("PointOfIssue", resourceCulture);
            }
        }

        public static string POS {
            get {
                return ResourceManager.GetString("POS", resourceCulture);
            }
        }

        public static string POSInventory {
            get {
                return ResourceManager.GetString("POSInventory", resourceCulture);
            }
        }

        public static string PosName {
            get {
                return ResourceManager.GetString("PosName", resourceCulture);
            }
        }

        public static string PosPaymentMethods {
            get {
                return ResourceManager.GetString("PosPaymentMethods", resourceCulture);
            }
        }

        public static string PresentationGroups {
            get {
                return ResourceManager.GetString("PresentationGroups", resourceCulture);
            }
        }

        public static string PresentationImages {
            get {
                return ResourceManager.GetString("PresentationImages", resourceCulture);
            }
        }

        public static string PresentationLanguage {
            get {
                return ResourceManager.GetString("PresentationLanguage", resourceCulture);
            }
        }

        public static string PresentationProduct {
            get {
                return ResourceManager.GetString("PresentationProduct", resourceCulture);
            }
        }

        public static string PresentationTag {
            get {
                return ResourceManager.GetString("PresentationTag", resourceCulture);
            }
        }

        public static string PresentationTranslation {
            get {
                return ResourceManager.GetString("PresentationTranslation", resourceCulture);
            }
        }

        public static string PriceChangedBy {
            get {
                return ResourceManager.GetString("PriceChangedBy", resourceCulture);
            }
        }

        public static string PriceList {
            get {
                return ResourceManager.GetString("PriceList", resourceCulture);
            }
        }

        public static string PriceOnStock {
            get {
                return ResourceManager.GetString("PriceOnStock", resourceCulture);
            }
        }

        public static string Print {
            get {
                return ResourceManager.GetString("Print", resourceCulture);
            }
        }

        public static string Printer {
            get {
                return ResourceManager.GetString("Printer", resourceCulture);
            }
        }

        public static string PrinterConfig {
            get {
                return ResourceManager.GetString("PrinterConfig", resourceCulture);
            }
        }

        public static string PrinterConfiguration {
            get {
                return ResourceManager.GetString("PrinterConfiguration", resourceCulture);
            }
        }

        public static string Printers {
            get {
                return ResourceManager.GetString("Printers", resourceCulture);
            }
        }

        public static string PrintMenu {
            get {
                return ResourceManager.GetString("PrintMenu", resourceCulture);
            }
        }

        public static string Printouts {
            get {
                return ResourceManager.GetString("Printouts", resourceCulture);
            }
        }

        public static string Processed {
            get {
                return ResourceManager.GetString("Processed", resourceCulture);
            }
        }

        public static string Processing {
            get {
                return ResourceManager.GetString("Processing", resourceCulture);
            }
        }

        public static string Product {
            get {
                return ResourceManager.GetString("Product", resourceCulture);
            }
        }

        public static string ProductImport {
            get {
                return ResourceManager.GetString("ProductImport", resourceCulture);
            }
        }

        public static string Production {
            get {
                return ResourceManager.GetString("Production", resourceCulture);
            }
        }

        public static string ProductionRecapitulation {
            get {
                return ResourceManager.GetString("ProductionRecapitulation", resourceCulture);
            }
        }

        public static string ProductStock {
            get {
                return ResourceManager.GetString("ProductStock", resourceCulture);
            }
        }

        public static string ProductTags {
            get {
                return ResourceManager.GetString("ProductTags", resourceCulture);
            }
        }

        public static string ProfitByProduct {
            get {
                return ResourceManager.GetString("ProfitByProduct", resourceCulture);
            }
        }

        public static string ProtectionCode {
            get {
                return ResourceManager.GetString("ProtectionCode", resourceCulture);
            }
        }

        public static string PullAll {
            get {
                return ResourceManager.GetString("PullAll", resourceCulture);
            }
        }

        public static string PullOld {
            get {
                return ResourceManager.GetString("PullOld", resourceCulture);
            }
        }

        public static string ReasonLabel {
            get {
                return ResourceManager.GetString("ReasonLabel", resourceCulture);
            }
        }

        public static string Recap {
            get {
                return ResourceManager.GetString("Recap", resourceCulture);
            }
        }

        public static string RecapByCustomer {
            get {
                return ResourceManager.GetString("RecapByCustomer", resourceCulture);
            }
        }

        public static string RecapByCustomerTitle {
            get {
                return ResourceManager.GetString("RecapByCustomerTitle", resourceCulture);
            }
        }

        public static string RecapForPeriod {
            get {
                return ResourceManager.GetString("RecapForPeriod", resourceCulture);
            }
        }

        public static string RecapInputByDate {
            get {
                return ResourceManager.GetString("RecapInputByDate", resourceCulture);
            }
        }

        public static string RecapInputByNumbers {
            get {
                return ResourceManager.GetString("RecapInputByNumbers", resourceCulture);
            }
        }

        public static string RecapInputByProduct {
            get {
                return ResourceManager.GetString("RecapInputByProduct", resourceCulture);
            }
        }

        public static string RecapInputBySupplier {
            get {
                return ResourceManager.GetString("RecapInputBySupplier", resourceCulture);
            }
        }

        public static string RecapNonmaterialInput {
            get {
                return ResourceManager.GetString("RecapNonmaterialInput", resourceCulture);
            }
        }

        public static string RecapOutputByProduct {
            get {
                return ResourceManager.GetString("RecapOutputByProduct", resourceCulture);
            }
        }

        public static string RecapOutputByType {
            get {
                return ResourceManager.GetString("RecapOutputByType", resourceCulture);
            }
        }

        public static string ReceiveNoteNr {
            get {
                return ResourceManager.GetString("ReceiveNoteNr", resourceCulture);
            }
        }

        public static string ReferenceDocument {
            get {
                return ResourceManager.GetString("ReferenceDocument", resourceCulture);
            }
        }

        public static string ReferenceDocumentMessage {
            get {
                return ResourceManager.GetString("ReferenceDocumentMessage", resourceCulture);
            }
        }

        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }

        public static string Regime {
            get {
                return ResourceManager.GetString("Regime", resourceCulture);
            }
        }

        public static string Regime_Grid {
            get {
                return ResourceManager.GetString("Regime_Grid", resourceCulture);
            }
        }

        public static string RemarisSubscription {
            get {
                return ResourceManager.GetString("RemarisSubscription", resourceCulture);
            }
        }

        public static string ReportDisabledIn2017 {
            get {
                return ResourceManager.GetString("ReportDisabledIn2017", resourceCulture);
            }
        }

        public static string ReportViewError {
            get {
                return ResourceManager.GetString("ReportViewError", resourceCulture);
            }
        }

        public static string ReturnNoteNr {
            get {
                return ResourceManager.GetString("ReturnNoteNr", resourceCulture);
            }
        }

        public static string RoleNameExistsMessage {
            get {
                return ResourceManager.GetString("RoleNameExistsMessage", resourceCulture);
            }
        }

        public static string SalesBook {
            get {
                return ResourceManager.GetString("SalesBook", resourceCulture);
            }
        }

        public static string SalesBookForPeriod {
            get {
                return ResourceManager.GetString("SalesBookForPeriod", resourceCulture);
            }
        }

        public static string SalesGroups {
            get {
                return ResourceManager.GetString("SalesGroups", resourceCulture);
            }
        }

        public static string SalesProductsCoverage {
            get {
                return ResourceManager.GetString("SalesProductsCoverage", resourceCulture);
            }
        }

        public static string SaveAndConfigure {
            get {
                return ResourceManager.GetString("SaveAndConfigure", resourceCulture);
            }
        }

        public static string ScheduledSystemTransfer {
            get {
                return ResourceManager.GetString("ScheduledSystemTransfer", resourceCulture);
            }
        }

        public static string ScheduledTransfer {
            get {
                return ResourceManager.GetString("ScheduledTransfer", resourceCulture);
            }
        }

        public static string SelectCardRecord {
            get {
                return ResourceManager.GetString("SelectCardRecord", resourceCulture);
            }
        }

        public static string SelectedDeliveryNotes {
            get {
                return ResourceManager.GetString("SelectedDeliveryNotes", resourceCulture);
            }
        }

        public static string SelectedEndDate {
            get {
                return ResourceManager.GetString("SelectedEndDate", resourceCulture);
            }
        }

        public static string SelectedRows {
            get {
                return ResourceManager.GetString("SelectedRows", resourceCulture);
            }
        }

        public static string SelectedStartDate {
            get {
                return ResourceManager.GetString("SelectedStartDate", resourceCulture);
            }
        }

        public static string SelectPeriod {
            get {
                return ResourceManager.GetString("SelectPeriod", resourceCulture);
            }
        }

        public static string SelectProductForPrint {
            get {
                return ResourceManager.GetString("SelectProductForPrint", resourceCulture);
            }
        }

        public static string SelfOrdering {
            get {
                return ResourceManager.GetString("SelfOrdering", resourceCulture);
            }
        }

        public static string SelfOrderingScreen {
            get {
                return ResourceManager.GetString("SelfOrderingScreen", resourceCulture);
            }
        }

        public static string SelfOrderingScreenConfiguration {
            get {
                return ResourceManager.GetString("SelfOrderingScreenConfiguration", resourceCulture);
            }
        }

        public static string SelfOrderingScreenCustomStyles {
            get {
                return ResourceManager.GetString("SelfOrderingScreenCustomStyles", resourceCulture);
            }
        }

        public static string SelfOrderingScreenKeksQR {
            get {
                return ResourceManager.GetString("SelfOrderingScreenKeksQR", resourceCulture);
            }
        }

        public static string SetToAll {
            get {
                return ResourceManager.GetString("SetToAll", resourceCulture);
            }
        }

        public static string ShiftEndTime {
            get {
                return ResourceManager.GetString("ShiftEndTime", resourceCulture);
            }
        }

        public static string ShiftEndTime_Grid {
            get {
                return ResourceManager.GetString("ShiftEndTime_Grid", resourceCulture);
            }
        }

        public static string ShiftStartTime {
            get {
                return ResourceManager.GetString("ShiftStartTime", resourceCulture);
            }
        }

        public static string ShiftStartTime_Grid {
            get {
                return ResourceManager.GetString("ShiftStartTime_Grid", resourceCulture);
            }
        }

        public static string ShowAllProducts {
            get {
                return ResourceManager.GetString("ShowAllProducts", resourceCulture);
            }
        }

        public static string SpatialData {
            get {
                return ResourceManager.GetString("SpatialData", resourceCulture);
            }
        }

        public static string StartDate {
            get {
                return ResourceManager.GetString("StartDate", resourceCulture);
            }
        }

        public static string StartTime {
            get {
                return ResourceManager.GetString("StartTime", resourceCulture);
            }
        }

        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }

        public static string StockOnDate {
            get {
                return ResourceManager.GetString("StockOnDate", resourceCulture);
            }
        }

        public static string StockQuantity {
            get {
                return ResourceManager.GetString("StockQuantity", resourceCulture);
            }
        }

        public static string StorageCard {
            get {
                return ResourceManager.GetString("StorageCard", resourceCulture);
            }
        }

        public static string StorageCardSearchType {
            get {
                return ResourceManager.GetString("StorageCardSearchType", resourceCulture);
            }
        }

        public static string StorageStatusSearchType {
            get {
                return ResourceManager.GetString("StorageStatusSearchType", resourceCulture);
            }
        }

        public static string StudentskiCentar {
            get {
                return ResourceManager.GetString("StudentskiCentar", resourceCulture);
            }
        }

        public static string SyncAll {
            get {
                return ResourceManager.GetString("SyncAll", resourceCulture);
            }
        }

        public static string SyncEnabled {
            get {
                return ResourceManager.GetString("SyncEnabled", resourceCulture);
            }
        }

        public static string TableSeatCountReportName {
            get {
                return ResourceManager.GetString("TableSeatCountReportName", resourceCulture);
            }
        }

        public static string TableTotalsDetailedReportName {
            get {
                return ResourceManager.GetString("TableTotalsDetailedReportName", resourceCulture);
            }
        }

        public static string TableTotalsReportName {
            get {
                return ResourceManager.GetString("TableTotalsReportName", resourceCulture);
            }
        }

        public static string TakeAllTrade {
            get {
                return ResourceManager.GetString("TakeAllTrade", resourceCulture);
            }
        }

        public static string TakeAllTradeUntill {
            get {
                return ResourceManager.GetString("TakeAllTradeUntill", resourceCulture);
            }
        }

        public static string TakeCoverage {
            get {
                return ResourceManager.GetString("TakeCoverage", resourceCulture);
            }
        }

        public static string TakeStatus {
            get {
                return ResourceManager.GetString("TakeStatus", resourceCulture);
            }
        }

        public static string Tax {
            get {
                return ResourceManager.GetString("Tax", resourceCulture);
            }
        }

        public static string TaxByDay {
            get {
                return ResourceManager.GetString("TaxByDay", resourceCulture);
            }
        }

        public static string Taxes {
            get {
                return ResourceManager.GetString("Taxes", resourceCulture);
            }
        }

        public static string TaxGroup {
            get {
                return ResourceManager.GetString("TaxGroup", resourceCulture);
            }
        }

        public static string TaxGroups {
            get {
                return ResourceManager.GetString("TaxGroups", resourceCulture);
            }
        }

        public static string TaxOrganizationStructure {
            get {
                return ResourceManager.GetString("TaxOrganizationStructure", resourceCulture);
            }
        }

        public static string TaxPDVIRA {
            get {
                return ResourceManager.GetString("TaxPDVIRA", resourceCulture);
            }
        }

        public static string TaxPPMIPO {
            get {
                return ResourceManager.GetString("TaxPPMIPO", resourceCulture);
            }
        }

        public static string TaxPPMIPO2 {
            get {
                return ResourceManager.GetString("TaxPPMIPO2", resourceCulture);
            }
        }

        public static string TaxReportByDayAndPaymentTypeTitle {
            get {
                return ResourceManager.GetString("TaxReportByDayAndPaymentTypeTitle", resourceCulture);
            }
        }

        public static string TaxReportByPaymentType {
            get {
                return ResourceManager.GetString("TaxReportByPaymentType", resourceCulture);
            }
        }

        public static string TaxReportByPaymentTypeTitle {
            get {
                return ResourceManager.GetString("TaxReportByPaymentTypeTitle", resourceCulture);
            }
        }

        public static string TaxReportForPeriod {
            get {
                return ResourceManager.GetString("TaxReportForPeriod", resourceCulture);
            }
        }

        public static string TaxReportForPeriodFromInvoiceTax {
            get {
                return ResourceManager.GetString("TaxReportForPeriodFromInvoiceTax", resourceCulture);
            }
        }

        public static string TaxReportOverlap {
            get {
                return ResourceManager.GetString("TaxReportOverlap", resourceCulture);
            }
        }

        public static string TaxReportPP_MI_PO {
            get {
                return ResourceManager.GetString("TaxReportPP_MI_PO", resourceCulture);
            }
        }

        public static string TaxReportPP_MI_PO_Title {
            get {
                return ResourceManager.GetString("TaxReportPP_MI_PO_Title", resourceCulture);
            }
        }

        public static string TaxReportWithExtForPeriod {
            get {
                return ResourceManager.GetString("TaxReportWithExtForPeriod", resourceCulture);
            }
        }

        public static string TaxSubGroups {
            get {
                return ResourceManager.GetString("TaxSubGroups", resourceCulture);
            }
        }

        public static string TeamViewerIdLabel {
            get {
                return ResourceManager.GetString("TeamViewerIdLabel", resourceCulture);
            }
        }

        public static string TerminalId {
            get {
                return ResourceManager.GetString("TerminalId", resourceCulture);
            }
        }

        public static string TerminalName {
            get {
                return ResourceManager.GetString("TerminalName", resourceCulture);
            }
        }

        public static string TipsByWaiterReportName {
            get {
                return ResourceManager.GetString("TipsByWaiterReportName", resourceCulture);
            }
        }

        public static string To {
            get {
                return ResourceManager.GetString("To", resourceCulture);
            }
        }

        public static string TotalProductsInGroup {
            get {
                return ResourceManager.GetString("TotalProductsInGroup", resourceCulture);
            }
        }

        public static string Totals {
            get {
                return ResourceManager.GetString("Totals", resourceCulture);
            }
        }

        public static string TrafficAnalysisR {
            get {
                return ResourceManager.GetString("TrafficAnalysisR", resourceCulture);
            }
        }

        public static string Transfer {
            get {
                return ResourceManager.GetString("Transfer", resourceCulture);
            }
        }

        public static string TransferAndDeleteButton {
            get {
                return ResourceManager.GetString("TransferAndDeleteButton", resourceCulture);
            }
        }

        public static string TransferAndDeleteDialogDialogDescription {
            get {
                return ResourceManager.GetString("TransferAndDeleteDialogDialogDescription", resourceCulture);
            }
        }

        public static string TransferAndDeleteDialogDialogDescriptionQuestion {
            get {
                return ResourceManager.GetString("TransferAndDeleteDialogDialogDescriptionQuestion", resourceCulture);
            }
        }

        public static string TransferAndDeleteDialogTitle {
            get {
                return ResourceManager.GetString("TransferAndDeleteDialogTitle", resourceCulture);
            }
        }

        public static string TransferData {
            get {
                return ResourceManager.GetString("TransferData", resourceCulture);
            }
        }

        public static string TransferDataCancelScheduled {
            get {
                return ResourceManager.GetString("TransferDataCancelScheduled", resourceCulture);
            }
        }

        public static string TransferDataOnlyNew {
            get {
                return ResourceManager.GetString("TransferDataOnlyNew", resourceCulture);
            }
        }

        public static string TransferNote {
            get {
                return ResourceManager.GetString("TransferNote", resourceCulture);
            }
        }

        public static string TransferStatusDone {
            get {
                return ResourceManager.GetString("TransferStatusDone", resourceCulture);
            }
        }

        public static string TransferStatusError {
            get {
                return ResourceManager.GetString("TransferStatusError", resourceCulture);
            }
        }

        public static string TransferStatusOngoing {
            get {
                return ResourceManager.GetString("TransferStatusOngoing", resourceCulture);
            }
        }

        public static string TransferStatusUndefinied {
            get {
                return ResourceManager.GetString("TransferStatusUndefinied", resourceCulture);
            }
        }

        public static string TurnonverByPaymetType {
            get {
                return ResourceManager.GetString("TurnonverByPaymetType", resourceCulture);
            }
        }

        public static string TurnoverByDiscount {
            get {
                return ResourceManager.GetString("TurnoverByDiscount", resourceCulture);
            }
        }

        public static string TurnoverByLocation {
            get {
                return ResourceManager.GetString("TurnoverByLocation", resourceCulture);
            }
        }

        public static string TurnoverByPackage {
            get {
                return ResourceManager.GetString("TurnoverByPackage", resourceCulture);
            }
        }

        public static string TurnoverByProduct {
            get {
                return ResourceManager.GetString("TurnoverByProduct", resourceCulture);
            }
        }

        public static string TurnoverByProductsInPackage {
            get {
                return ResourceManager.GetString("TurnoverByProductsInPackage", resourceCulture);
            }
        }

        public static string TurnoverByWaiterPayment {
            get {
                return ResourceManager.GetString("TurnoverByWaiterPayment", resourceCulture);
            }
        }

        public static string UniqueInvoiceCode {
            get {
                return ResourceManager.GetString("UniqueInvoiceCode", resourceCulture);
            }
        }

        public static string UnitsOfMeasure {
            get {
                return ResourceManager.GetString("UnitsOfMeasure", resourceCulture);
            }
        }

        public static string Unpaid {
            get {
                return ResourceManager.GetString("Unpaid", resourceCulture);
            }
        }

        public static string Unprocessed {
            get {
                return ResourceManager.GetString("Unprocessed", resourceCulture);
            }
        }

        public static string UnprocessedTurnovers {
            get {
                return ResourceManager.GetString("UnprocessedTurnovers", resourceCulture);
            }
        }

        public static string UnprocessedTurnoversByPM {
            get {
                return ResourceManager.GetString("UnprocessedTurnoversByPM", resourceCulture);
            }
        }

        public static string UnprocessedTurnoversByPMGeneric {
            get {
                return ResourceManager.GetString("UnprocessedTurnoversByPMGeneric", resourceCulture);
            }
        }

        public static string UnprocessedTurnoversGeneric {
            get {
                return ResourceManager.GetString("UnprocessedTurnoversGeneric", resourceCulture);
            }
        }

        public static string UnpulledTurnovers {
            get {
                return ResourceManager.GetString("UnpulledTurnovers", resourceCulture);
            }
        }

        public static string UnpulledTurnoversByPM {
            get {
                return ResourceManager.GetString("UnpulledTurnoversByPM", resourceCulture);
            }
        }

        public static string Upgrade {
            get {
                return ResourceManager.GetString("Upgrade", resourceCulture);
            }
        }

        public static string UploadCertificate {
            get {
                return ResourceManager.GetString("UploadCertificate", resourceCulture);
            }
        }

        public static string Used {
            get {
                return ResourceManager.GetString("Used", resourceCulture);
            }
        }

        public static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }

        public static string UserActions {
            get {
                return ResourceManager.GetString("UserActions", resourceCulture);
            }
        }

        public static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }

        public static string ValidFrom {
            get {
                return ResourceManager.GetString("ValidFrom", resourceCulture);
            }
        }

        public static string ValidTo {
            get {
                return ResourceManager.GetString("ValidTo", resourceCulture);
            }
        }

        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }

        public static string VersionWithoutEuroSupportUpdateNeeded {
            get {
                return ResourceManager.GetString("VersionWithoutEuroSupportUpdateNeeded", resourceCulture);
            }
        }

        public static string Warehouse {
            get {
                return ResourceManager.GetString("Warehouse", resourceCulture);
            }
        }

        public static string WarehouseAdjustments {
            get {
                return ResourceManager.GetString("WarehouseAdjustments", resourceCulture);
            }
        }

        public static string WarehouseCard {
            get {
                return ResourceManager.GetString("WarehouseCard", resourceCulture);
            }
        }

        public static string WarehouseDebitList {
            get {
                return ResourceManager.GetString("WarehouseDebitList", resourceCulture);
            }
        }

        public static string WarehouseFrom {
            get {
                return ResourceManager.GetString("WarehouseFrom", resourceCulture);
            }
        }

        public static string WarehouseInput {
            get {
                return ResourceManager.GetString("WarehouseInput", resourceCulture);
            }
        }

        public static string WarehouseInputDetailTitle {
            get {
                return ResourceManager.GetString("WarehouseInputDetailTitle", resourceCulture);
            }
        }

        public static string WarehouseInventory {
            get {
                return ResourceManager.GetString("WarehouseInventory", resourceCulture);
            }
        }

        public static string WarehouseInventoryLevelStock {
            get {
                return ResourceManager.GetString("WarehouseInventoryLevelStock", resourceCulture);
            }
        }

        public static string WarehouseInventoryReportTitle {
            get {
                return ResourceManager.GetString("WarehouseInventoryReportTitle", resourceCulture);
            }
        }

        public static string WarehouseLocation {
            get {
                return ResourceManager.GetString("WarehouseLocation", resourceCulture);
            }
        }

        public static string WarehouseMS {
            get {
                return ResourceManager.GetString("WarehouseMS", resourceCulture);
            }
        }

        public static string WarehouseNormAdjustment {
            get {
                return ResourceManager.GetString("WarehouseNormAdjustment", resourceCulture);
            }
        }

        public static string WarehouseOrganization {
            get {
                return ResourceManager.GetString("WarehouseOrganization", resourceCulture);
            }
        }

        public static string WarehouseOutput {
            get {
                return ResourceManager.GetString("WarehouseOutput", resourceCulture);
            }
        }

        public static string WarehouseOutputDetailTitle {
            get {
                return ResourceManager.GetString("WarehouseOutputDetailTitle", resourceCulture);
            }
        }

        public static string WarehousePSC {
            get {
                return ResourceManager.GetString("WarehousePSC", resourceCulture);
            }
        }

        public static string WarehousePSCTitle {
            get {
                return ResourceManager.GetString("WarehousePSCTitle", resourceCulture);
            }
        }

        public static string WarehouseSearchType {
            get {
                return ResourceManager.GetString("WarehouseSearchType", resourceCulture);
            }
        }

        public static string WarehouseStock {
            get {
                return ResourceManager.GetString("WarehouseStock", resourceCulture);
            }
        }

        public static string WarehouseStockDiff {
            get {
                return ResourceManager.GetString("WarehouseStockDiff", resourceCulture);
            }
        }

        public static string WarehouseStockEmptyList {
            get {
                return ResourceManager.GetString("WarehouseStockEmptyList", resourceCulture);
            }
        }

        public static string WarehouseStockPrint {
            get {
                return ResourceManager.GetString("WarehouseStockPrint", resourceCulture);
            }
        }

        public static string WarehouseTo {
            get {
                return ResourceManager.GetString("WarehouseTo", resourceCulture);
            }
        }

        public static string WarehouseTransfer {
            get {
                return ResourceManager.GetString("WarehouseTransfer", resourceCulture);
            }
        }

        public static string WarehouseTransferDescription {
            get {
                return ResourceManager.GetString("WarehouseTransferDescription", resourceCulture);
            }
        }

        public static string WarningMessageTitle {
            get {
                return ResourceManager.GetString("WarningMessageTitle", resourceCulture);
            }
        }

        public static string WindowsVersionLabel {
            get {
                return ResourceManager.GetString("WindowsVersionLabel", resourceCulture);
            }
        }

        public static string Year {
            get {
                return ResourceManager.GetString("Year", resourceCulture);
            }
        }
    }
}
