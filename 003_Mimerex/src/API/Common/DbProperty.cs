using System;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Settings stored in the database (table tProperty, one row per setting named by sProperty),
    /// read and written by name. See DbProperty.Access.cs for the columns each type uses.
    /// </summary>
    public static partial class DbProperty
    {
        public static string AdditionalEditableProperties
        {
            get { return GetString("AdditionalEditableProperties"); }
            set { SetString("AdditionalEditableProperties", value); }
        }

        public static int AllowRegistration
        {
            get { return GetInt("AllowRegistration"); }
            set { SetInt("AllowRegistration", value); }
        }

        public static int AMDefaultComputerClass
        {
            get { return GetInt("AM.DefaultComputerClass"); }
            set { SetInt("AM.DefaultComputerClass", value); }
        }

        public static bool AM_DetectionMethods_SharedFolder_IsEnabled
        {
            get { return GetBool("AM.DetectionMethods.SharedFolder.IsEnabled"); }
            set { SetBool("AM.DetectionMethods.SharedFolder.IsEnabled", value); }
        }

        public static string AM_MyDocumentsWorkflowText
        {
            get { return GetString("AM.MyDocumentsWorkflowText"); }
            set { SetString("AM.MyDocumentsWorkflowText", value); }
        }

        public static bool AM_Scim_ImportUsers
        {
            get { return GetBool("AM.Scim.ImportUsers"); }
            set { SetBool("AM.Scim.ImportUsers", value); }
        }

        public static bool AM_ShowIdentificationByMonitorSerialNumber
        {
            get { return GetBool("AM.ShowIdentificationByMonitorSerialNumber"); }
            set { SetBool("AM.ShowIdentificationByMonitorSerialNumber", value); }
        }

        public static string AnalysisDatabase
        {
            get { return GetString("AnalysisDatabase"); }
            set { SetString("AnalysisDatabase", value); }
        }

        public static bool AnalysisEnabled
        {
            get { return GetBool("AnalysisEnabled"); }
            set { SetBool("AnalysisEnabled", value); }
        }

        public static string AnalysisServer
        {
            get { return GetString("AnalysisServer"); }
            set { SetString("AnalysisServer", value); }
        }

        public static string ApplicationInsightsInstrumentationKey
        {
            get { return GetString("ApplicationInsightsInstrumentationKey"); }
            set { SetString("ApplicationInsightsInstrumentationKey", value); }
        }

        public static bool AssetManagement_Agent_CreateNewComputers
        {
            get { return GetBool("AssetManagement.Agent.CreateNewComputers"); }
            set { SetBool("AssetManagement.Agent.CreateNewComputers", value); }
        }

        public static int AssetManagement_DiaryArchiveMonths
        {
            get { return GetInt("AssetManagement.DiaryArchiveMonths"); }
            set { SetInt("AssetManagement.DiaryArchiveMonths", value); }
        }

        public static string AssetManagement_PrintTemplateHtml
        {
            get { return GetString("AssetManagement.PrintTemplateHtml"); }
            set { SetString("AssetManagement.PrintTemplateHtml", value); }
        }

        public static string AssetManagement_TransferProtocol_PageSettings
        {
            get { return GetString("AssetManagement.TransferProtocol.PageSettings"); }
            set { SetString("AssetManagement.TransferProtocol.PageSettings", value); }
        }

        public static string AssetManagement_WebServiceAgentAuthCode
        {
            get { return GetString("AssetManagement.WebServiceAgentAuthCode"); }
            set { SetString("AssetManagement.WebServiceAgentAuthCode", value); }
        }

        public static string AssetWebService_Url
        {
            get { return GetString("AssetWebService.Url"); }
            set { SetString("AssetWebService.Url", value); }
        }

        public static bool AssignToSolverChecked
        {
            get { return GetBool("AssignToSolverChecked"); }
            set { SetBool("AssignToSolverChecked", value); }
        }

        public static string Authentication_DefaultDomain
        {
            get { return GetString("Authentication.DefaultDomain"); }
            set { SetString("Authentication.DefaultDomain", value); }
        }

        public static string Authentication_LdapServer
        {
            get { return GetString("Authentication.LdapServer"); }
            set { SetString("Authentication.LdapServer", value); }
        }

        public static int AutoLogoutMinutes
        {
            get { return GetInt("WebApp.AutoLogoutMinutes"); }
            set { SetInt("WebApp.AutoLogoutMinutes", value); }
        }

        public static string AzureApplicationId
        {
            get { return GetString("AzureApplicationId"); }
            set { SetString("AzureApplicationId", value); }
        }

        public static string AzureComputerVisionEndpointUrl
        {
            get { return GetString("AzureComputerVisionEndpointUrl"); }
            set { SetString("AzureComputerVisionEndpointUrl", value); }
        }

        public static string AzureComputerVisionKey
        {
            get { return GetString("AzureComputerVisionKey"); }
            set { SetString("AzureComputerVisionKey", value); }
        }

        public static bool AzureImportProfilePhotos
        {
            get { return GetBool("AzureImportProfilePhotos"); }
            set { SetBool("AzureImportProfilePhotos", value); }
        }

        public static string CAPTCHAPrivateKey
        {
            get { return GetString("WebApp.CAPTCHAPrivateKey"); }
            set { SetString("WebApp.CAPTCHAPrivateKey", value); }
        }

        public static string CAPTCHAPublicKey
        {
            get { return GetString("WebApp.CAPTCHAPublicKey"); }
            set { SetString("WebApp.CAPTCHAPublicKey", value); }
        }

        public static string ContextHelpUrl
        {
            get { return GetString("ContextHelpUrl"); }
            set { SetString("ContextHelpUrl", value); }
        }

        public static bool Create_Doc
        {
            get { return GetBool("Create_Doc"); }
            set { SetBool("Create_Doc", value); }
        }

        public static string CustomAppsWebServiceUrl
        {
            get { return GetString("CustomAppsWebService.Url"); }
            set { SetString("CustomAppsWebService.Url", value); }
        }

        public static string DbOptimization_LastErrorMessage
        {
            get { return GetString("DbOptimization.LastErrorMessage"); }
            set { SetString("DbOptimization.LastErrorMessage", value); }
        }

        public static DateTime? DbOptimization_LastRequestCreated
        {
            get { return GetNullableDateTime("DbOptimization.LastRequestCreated"); }
            set { SetNullableDateTime("DbOptimization.LastRequestCreated", value); }
        }

        public static DateTime? DbOptimization_LastRequestFinished
        {
            get { return GetNullableDateTime("DbOptimization.LastRequestFinished"); }
            set { SetNullableDateTime("DbOptimization.LastRequestFinished", value); }
        }

        public static string DefaultTimeZone
        {
            get { return GetString("DefaultTimeZone"); }
            set { SetString("DefaultTimeZone", value); }
        }

        public static string Documents_Path
        {
            get { return GetString("Documents.Path"); }
            set { SetString("Documents.Path", value); }
        }

        public static bool Documents_SaveToDb
        {
            get { return GetBool("Documents.SaveToDb"); }
            set { SetBool("Documents.SaveToDb", value); }
        }

        public static string GlobalAttachmentBlacklist
        {
            get { return GetString("WebApp.AttachmentBlacklist"); }
            set { SetString("WebApp.AttachmentBlacklist", value); }
        }

        public static string GlobalAttachmentWhitelist
        {
            get { return GetString("WebApp.AttachmentWhitelist"); }
            set { SetString("WebApp.AttachmentWhitelist", value); }
        }

        public static string HTMLHeader
        {
            get { return GetString("HTMLHeader"); }
            set { SetString("HTMLHeader", value); }
        }

        public static string ImportCSVColumnSeparator
        {
            get { return GetString("ImportCSVColumnSeparator"); }
            set { SetString("ImportCSVColumnSeparator", value); }
        }

        public static bool InsiderPreview
        {
            get { return GetBool("InsiderPreview"); }
            set { SetBool("InsiderPreview", value); }
        }

        public static string Inventory_SenderAddress
        {
            get { return GetString("Inventory.SenderAddress"); }
            set { SetString("Inventory.SenderAddress", value); }
        }

        public static bool LeadingRequestTag
        {
            get { return GetBool("LeadingRequestTag"); }
            set { SetBool("LeadingRequestTag", value); }
        }

        public static bool LoginProtectionOff
        {
            get { return GetBool("LoginProtectionOff"); }
            set { SetBool("LoginProtectionOff", value); }
        }

        public static string MimerexStandardSenderAddress
        {
            get { return GetString("MimerexStandardSenderAddress"); }
            set { SetString("MimerexStandardSenderAddress", value); }
        }

        public static bool NonClasProdStateWarn
        {
            get { return GetBool("NonClasProdStateWarn"); }
            set { SetBool("NonClasProdStateWarn", value); }
        }

        public static DateTime? OcrProcessingFromDate
        {
            get { return GetNullableDateTime("OcrProcessingFromDate"); }
            set { SetNullableDateTime("OcrProcessingFromDate", value); }
        }

        public static bool OptimizeGrids
        {
            get { return GetBool("OptimizeGrids"); }
            set { SetBool("OptimizeGrids", value); }
        }

        public static bool PassRequestToOperator
        {
            get { return GetBool("PassRequestToOperator"); }
            set { SetBool("PassRequestToOperator", value); }
        }

        public static bool PasswordComplexity
        {
            get { return GetBool("PasswordComplexity"); }
            set { SetBool("PasswordComplexity", value); }
        }

        public static int PasswordHistoryCount
        {
            get { return GetInt("PasswordHistoryCount"); }
            set { SetInt("PasswordHistoryCount", value); }
        }

        public static int PasswordMaximumAgeDays
        {
            get { return GetInt("PasswordMaximumAgeDays"); }
            set { SetInt("PasswordMaximumAgeDays", value); }
        }

        public static int PasswordMinimumAgeDays
        {
            get { return GetInt("PasswordMinimumAgeDays"); }
            set { SetInt("PasswordMinimumAgeDays", value); }
        }

        public static int PasswordMinimumLength
        {
            get { return GetInt("PasswordMinimumLength"); }
            set { SetInt("PasswordMinimumLength", value); }
        }

        public static bool RegisterCustomer
        {
            get { return GetBool("RegisterCustomer"); }
            set { SetBool("RegisterCustomer", value); }
        }

        public static string RestApiUrl
        {
            get { return GetString("RestApiUrl"); }
            set { SetString("RestApiUrl", value); }
        }

        public static bool SaaS_HideSettings
        {
            get { return GetBool("SaaS.HideSettings"); }
            set { SetBool("SaaS.HideSettings", value); }
        }

        public static bool SD_LoadingMessages_EwsEnableDelegatedPermissions
        {
            get { return GetBool("SD.LoadingMessages.EwsEnableDelegatedPermissions"); }
            set { SetBool("SD.LoadingMessages.EwsEnableDelegatedPermissions", value); }
        }

        public static int SD_WebApp_Requests_UnreadTicketsCount_MaxViews
        {
            get { return GetInt("SD.WebApp.Requests.UnreadTicketsCount.MaxViews"); }
            set { SetInt("SD.WebApp.Requests.UnreadTicketsCount.MaxViews", value); }
        }

        public static string SDAttendanceBreakReason
        {
            get { return GetString("SDAttendanceBreakReason"); }
            set { SetString("SDAttendanceBreakReason", value); }
        }

        public static bool SendMessage_ShowToApplicant
        {
            get { return GetBool("SendMessage.ShowToApplicant"); }
            set { SetBool("SendMessage.ShowToApplicant", value); }
        }

        public static int ServiceDesk_DiaryArchiveMonths
        {
            get { return GetInt("ServiceDesk.DiaryArchiveMonths"); }
            set { SetInt("ServiceDesk.DiaryArchiveMonths", value); }
        }

        public static int ServiceDesk_EventReadTimeDelaySeconds
        {
            get { return GetInt("ServiceDesk.EventReadTimeDelaySeconds", -1); }
            set { SetInt("ServiceDesk.EventReadTimeDelaySeconds", value); }
        }

        public static string ServiceDesk_HtmlStyle
        {
            get { return GetString("ServiceDesk.HtmlStyle"); }
            set { SetString("ServiceDesk.HtmlStyle", value); }
        }

        public static bool ServiceDesk_MoveToService_RequireMandatoryFields
        {
            get { return GetBool("ServiceDesk.MoveToService.RequireMandatoryFields"); }
            set { SetBool("ServiceDesk.MoveToService.RequireMandatoryFields", value); }
        }

        public static string ServiceDesk_RecommendedColors
        {
            get { return GetString("ServiceDesk.RecommendedColors"); }
            set { SetString("ServiceDesk.RecommendedColors", value); }
        }

        public static int ServiceDesk_RequestArchiveMonths
        {
            get { return GetInt("ServiceDesk.RequestArchiveMonths"); }
            set { SetInt("ServiceDesk.RequestArchiveMonths", value); }
        }

        public static bool ServiceDesk_RoomOfTheBuilding
        {
            get { return GetBool("ServiceDesk.RoomOfTheBuilding"); }
            set { SetBool("ServiceDesk.RoomOfTheBuilding", value); }
        }

        public static int ServiceDesk_SolverCount
        {
            get { return GetInt("ServiceDesk.SolverCount"); }
            set { SetInt("ServiceDesk.SolverCount", value); }
        }

        public static int ServiceDesk_SubmissionMethod
        {
            get { return GetInt("ServiceDesk.SubmissionMethod"); }
            set { SetInt("ServiceDesk.SubmissionMethod", value); }
        }

        public static int ServiceDesk_UserCount
        {
            get { return GetInt("ServiceDesk.UserCount"); }
            set { SetInt("ServiceDesk.UserCount", value); }
        }

        public static DateTime ServiceDesk_UserCount_LastUpdate
        {
            get { return GetDateTime("ServiceDesk.UserCount.LastUpdate"); }
            set { SetDateTime("ServiceDesk.UserCount.LastUpdate", value); }
        }

        public static bool ServiceDesk_WebApp_MonthBill_Enable
        {
            get { return GetBool("ServiceDesk.WebApp.MonthBill.Enable"); }
            set { SetBool("ServiceDesk.WebApp.MonthBill.Enable", value); }
        }

        public static bool SharepointLinksEnabled
        {
            get { return GetBool("WebApp.SharepointLinksEnabled"); }
            set { SetBool("WebApp.SharepointLinksEnabled", value); }
        }

        public static bool Show_Domain
        {
            get { return GetBool("Show_Domain"); }
            set { SetBool("Show_Domain", value); }
        }

        public static string SlaAlert_FromEmail
        {
            get { return GetString("SlaAlert.FromEmail"); }
            set { SetString("SlaAlert.FromEmail", value); }
        }

        public static bool Transfer_Generate_New_Doc
        {
            get { return GetBool("Transfer_Generate_New_Doc"); }
            set { SetBool("Transfer_Generate_New_Doc", value); }
        }

        public static bool UseGetHostEntry
        {
            get { return GetBool("UseGetHostEntry"); }
            set { SetBool("UseGetHostEntry", value); }
        }

        public static bool WA_PeriodicAlerts_ManagedOnlyByProvider
        {
            get { return GetBool("WA.PeriodicAlerts.ManagedOnlyByProvider"); }
            set { SetBool("WA.PeriodicAlerts.ManagedOnlyByProvider", value); }
        }

        public static bool WaSessionBoundToIp
        {
            get { return GetBool("WaSessionBoundToIp"); }
            set { SetBool("WaSessionBoundToIp", value); }
        }

        public static bool WebApp_AllowThemeChange
        {
            get { return GetBool("WebApp.AllowThemeChange"); }
            set { SetBool("WebApp.AllowThemeChange", value); }
        }

        public static int WebApp_CompanyLogo_BackgroundImageDocumentId
        {
            get { return GetInt("WebApp.CompanyLogo.BackgroundImageDocumentId"); }
            set { SetInt("WebApp.CompanyLogo.BackgroundImageDocumentId", value); }
        }

        public static int WebApp_DefaultThemeId
        {
            get { return GetInt("WebApp.DefaultThemeId"); }
            set { SetInt("WebApp.DefaultThemeId", value); }
        }

        public static int WebApp_HomePage_BackgroundImageDocumentId
        {
            get { return GetInt("WebApp.HomePage.BackgroundImageDocumentId"); }
            set { SetInt("WebApp.HomePage.BackgroundImageDocumentId", value); }
        }

        public static bool WebApp_KeepValuesOnSectionChange
        {
            get { return GetBool("WebApp.KeepValuesOnSectionChange"); }
            set { SetBool("WebApp.KeepValuesOnSectionChange", value); }
        }

        public static string WebApp_MainMenu_CustomHead
        {
            get { return GetString("WebApp.MainMenu.CustomHead"); }
            set { SetString("WebApp.MainMenu.CustomHead", value); }
        }

        public static string WebApp_MainMenu_CustomTail
        {
            get { return GetString("WebApp.MainMenu.CustomTail"); }
            set { SetString("WebApp.MainMenu.CustomTail", value); }
        }

        public static bool WebApp_Settings_InstallApplications_ShowAmAgentLink
        {
            get { return GetBool("WebApp.Settings.InstallApplications.ShowAmAgentLink"); }
            set { SetBool("WebApp.Settings.InstallApplications.ShowAmAgentLink", value); }
        }

        public static bool WebApp_ShowUsersPresence
        {
            get { return GetBool("WebApp.ShowUsersPresence"); }
            set { SetBool("WebApp.ShowUsersPresence", value); }
        }

        public static bool WebApp_ShowWarningForAdmins
        {
            get { return GetBool("WebApp.ShowWarningForAdmins"); }
            set { SetBool("WebApp.ShowWarningForAdmins", value); }
        }

        public static bool WebApp_StartChatEnabled
        {
            get { return GetBool("WebApp.StartChatEnabled"); }
            set { SetBool("WebApp.StartChatEnabled", value); }
        }

        public static string WebApp_UserMenu_Custom
        {
            get { return GetString("WebApp.UserMenu.Custom"); }
            set { SetString("WebApp.UserMenu.Custom", value); }
        }

        public static string WebAppUrl
        {
            get { return GetString("WebAppUrl"); }
            set { SetString("WebAppUrl", value); }
        }
    }
}
