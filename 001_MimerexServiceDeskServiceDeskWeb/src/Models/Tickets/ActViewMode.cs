namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    /// <summary>
    /// How an entry of a ticket's log opens in its detail: the kind of record it is, numbered as
    /// ActDetailModel.ActType.
    /// </summary>
    public enum ActViewMode
    {
        HdTicketConsoleDocumentActCtrl = ActDetailModel.ActType.Act,
        HdTicketConsoleApprovingAct = ActDetailModel.ActType.ApprovalItem,
        HdTicketConsoleChangeAct = ActDetailModel.ActType.TicketChange,
        HdTicketConsoleRelationAct = ActDetailModel.ActType.RelationCreated,
        HdTicketConsoleRelationRemovedAct = ActDetailModel.ActType.RelationRemoved,
        HdTicketConsoleSlaAlertAct = ActDetailModel.ActType.SlaAlert,
        HdTicketConsoleTicketNodeAct = ActDetailModel.ActType.TicketNodeCreated,
        HdTicketConsoleTicketNodeRemovedAct = ActDetailModel.ActType.TicketNodeRemoved
    }
}
