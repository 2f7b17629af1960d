namespace Mimerex.API.Common.Repository
{
    /// <summary>
    /// The settings of IPropertyRepository, each read and written in its row of tProperty (DbProperty),
    /// by the name the advanced settings (AdvancedModel) give it.
    /// </summary>
    public class PropertyRepository : IPropertyRepository
    {
        public IPropertyValue<string> AM_Query_PreferredProperties { get; set; } = new PropertyValue<string>("AM.Query.PreferredProperties");
        public IPropertyValue<string> AssetManagement_TransferProtocol_PageSettings { get; set; } = new PropertyValue<string>("AssetManagement.TransferProtocol.PageSettings");
        public IPropertyValue<bool> AutoSubmittedEmails_Detect { get; set; } = new PropertyValue<bool>("AutoSubmittedEmails.Detect");
        public IPropertyValue<string> AutoSubmittedEmails_Subjects { get; set; } = new PropertyValue<string>("AutoSubmittedEmails.Subjects");
        public IPropertyValue<int> Log_TenantDiagnosticsLog_RetentionDays { get; set; } = new PropertyValue<int>("Log.TenantDiagnosticsLog.RetentionDays");
        public IPropertyValue<int> Log_TenantSecurityChangeLog_RetentionDays { get; set; } = new PropertyValue<int>("Log.TenantSecurityChangeLog.RetentionDays");
        public IPropertyValue<int> Log_TenantSigninLog_RetentionDays { get; set; } = new PropertyValue<int>("Log.TenantSigninLog.RetentionDays");
        public IPropertyValue<string> MailerDaemons { get; set; } = new PropertyValue<string>("MailerDaemons");
        public IPropertyValue<int> ServiceDesk_Requests_AutoUpdateIntervalSeconds { get; set; } = new PropertyValue<int>("ServiceDesk.Requests.AutoUpdateIntervalSeconds");
        public IPropertyValue<int> ServiceDeskAIAssistant_CalculateVectorsHours { get; set; } = new PropertyValue<int>("ServiceDeskAIAssistant.CalculateVectorsHours");
        public IPropertyValue<int> ServiceDeskAIAssistant_CalculateVectorsMaxCount { get; set; } = new PropertyValue<int>("ServiceDeskAIAssistant.CalculateVectorsMaxCount");
        public IPropertyValue<int> ServiceDeskAIAssistant_CompareTicketCountInService { get; set; } = new PropertyValue<int>("ServiceDeskAIAssistant.CompareTicketCountInService");
        public IPropertyValue<int> ServiceDeskAIAssistant_CompareTicketCountOutsideService { get; set; } = new PropertyValue<int>("ServiceDeskAIAssistant.CompareTicketCountOutsideService");
        public IPropertyValue<string> GlobalAttachmentBlacklist { get; set; } = new PropertyValue<string>("WebApp.AttachmentBlacklist");
        public IPropertyValue<string> GlobalAttachmentWhitelist { get; set; } = new PropertyValue<string>("WebApp.AttachmentWhitelist");
        public IPropertyValue<int> AutoLogoutMinutes { get; set; } = new PropertyValue<int>("WebApp.AutoLogoutMinutes");
        public IPropertyValue<string> CAPTCHAPrivateKey { get; set; } = new PropertyValue<string>("WebApp.CAPTCHAPrivateKey");
        public IPropertyValue<string> CAPTCHAPublicKey { get; set; } = new PropertyValue<string>("WebApp.CAPTCHAPublicKey");
        public IPropertyValue<bool> WebApp_MainMenuHide_KnowledgeBase { get; set; } = new PropertyValue<bool>("WebApp.MainMenuHide.KnowledgeBase");
        public IPropertyValue<bool> WebApp_MainMenuHide_News { get; set; } = new PropertyValue<bool>("WebApp.MainMenuHide.News");
        public IPropertyValue<bool> WebApp_Settings_InstallApplications_ShowAmAgentLink { get; set; } = new PropertyValue<bool>("WebApp.Settings.InstallApplications.ShowAmAgentLink");
        public IPropertyValue<bool> SharepointLinksEnabled { get; set; } = new PropertyValue<bool>("WebApp.SharepointLinksEnabled");
        public IPropertyValue<bool> WebApp_UserMenuHide_MyAsset { get; set; } = new PropertyValue<bool>("WebApp.UserMenuHide.MyAsset");
        public IPropertyValue<bool> WebApp_UserMenuHide_TeamManagement { get; set; } = new PropertyValue<bool>("WebApp.UserMenuHide.TeamManagement");
        public IPropertyValue<bool> WebApp_UserMenuHide_Settings { get; set; } = new PropertyValue<bool>("WebApp.UserMenuHide.Settings");

        /// <summary>One setting of tProperty, in the value column of its type (DbProperty.Access).</summary>
        private class PropertyValue<T> : IPropertyValue<T>
        {
            private readonly string name;

            public PropertyValue(string name)
            {
                this.name = name;
            }

            public T Value
            {
                get
                {
                    if (typeof(T) == typeof(int)) return (T)(object)DbProperty.GetInt(name);
                    if (typeof(T) == typeof(bool)) return (T)(object)DbProperty.GetBool(name);
                    return (T)(object)DbProperty.GetString(name);
                }
                set
                {
                    if (value is int number) DbProperty.SetInt(name, number);
                    else if (value is bool flag) DbProperty.SetBool(name, flag);
                    else DbProperty.SetString(name, (string)(object)value);
                }
            }
        }
    }
}
