namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Names of the controllers that the commands open.
    /// </summary>
    public static class CommandController
    {
        public const string Group = "Group";
        public const string Node = "Node";
        public const string OpeningHour = "OpeningHour";
        public const string Organization = "Organization";
        public const string Process = "Process";
        public const string ReceivedMessageRule = "ReceivedMessageRule";
        public const string Rights = "Rights";
        public const string Section = "Section";
        public const string Sla = "Sla";
        public const string SlaAlertRules = "SlaAlertRules";
        public const string Slas = "Slas";
        public const string User = "User";
        public const string WorkLoads = "WorkLoads";
    }
}
