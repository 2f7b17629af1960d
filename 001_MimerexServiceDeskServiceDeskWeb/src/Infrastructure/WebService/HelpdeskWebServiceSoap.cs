namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.WebService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.mimerex.com/webservices", ConfigurationName="Infrastructure.WebService.HelpdeskWebServiceSoap")]
    public interface HelpdeskWebServiceSoap {
        
        // CODEGEN: Zpráva NotifyOnHdTicketAcceptedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketAccepted", ReplyAction="*")]
        void NotifyOnHdTicketAccepted(int ticketApprovalItemId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketRejectedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketRejected", ReplyAction="*")]
        void NotifyOnHdTicketRejected(int ticketApprovalItemId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketExpiredRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketExpired", ReplyAction="*")]
        void NotifyOnHdTicketExpired(int ticketId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketApprovalCanceledRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketApprovalCanceled", ReplyAction="*")]
        void NotifyOnHdTicketApprovalCanceled(int ticketId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketApprovalItemRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketApprovalItem", ReplyAction="*")]
        void NotifyOnHdTicketApprovalItem(int ticketApprovalItemId, int personId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketApprovalItemFinishedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketApprovalItemFinished", ReplyAction="*")]
        void NotifyOnHdTicketApprovalItemFinished(int ticketApprovalItemId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketStateChangeRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketStateChange", ReplyAction="*")]
        void NotifyOnHdTicketStateChange(int ticketId, System.Nullable<int> actId, bool isAfterApproval, System.Nullable<int> stateId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketResolvedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketResolved", ReplyAction="*")]
        NotifyOnHdTicketResolvedResponse NotifyOnHdTicketResolved(NotifyOnHdTicketResolvedRequest request);
        
        // CODEGEN: Zpráva NotifySubscribersOnHdTicketResolvedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifySubscribersOnHdTicketResolved", ReplyAction="*")]
        NotifySubscribersOnHdTicketResolvedResponse NotifySubscribersOnHdTicketResolved(NotifySubscribersOnHdTicketResolvedRequest request);
        
        // CODEGEN: Zpráva NotifyOnChildOrBlocksResolvedTicketRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnChildOrBlocksResolvedTicket", ReplyAction="*")]
        void NotifyOnChildOrBlocksResolvedTicket(int resolvedTicketId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketCreatedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketCreated", ReplyAction="*")]
        void NotifyOnHdTicketCreated(int actId, bool notifyUser);
        
        // CODEGEN: Zpráva NotifyOnReplyReceivedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnReplyReceived", ReplyAction="*")]
        void NotifyOnReplyReceived(int originalActId, int replyActId);
        
        // CODEGEN: Zpráva NotifyOnMessageSentRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnMessageSent", ReplyAction="*")]
        void NotifyOnMessageSent(int actId, int sendNewMessageNotification);
        
        // CODEGEN: Zpráva NotifySubscribersOnMessageSentRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifySubscribersOnMessageSent", ReplyAction="*")]
        void NotifySubscribersOnMessageSent(int actId);
        
        // CODEGEN: Zpráva NotifyOnHdTicketPassedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketPassed", ReplyAction="*")]
        NotifyOnHdTicketPassedResponse NotifyOnHdTicketPassed(NotifyOnHdTicketPassedRequest request);
        
        // CODEGEN: Zpráva NotifyOnHdTicketHdSectionChangedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketHdSectionChanged", ReplyAction="*")]
        NotifyOnHdTicketHdSectionChangedResponse NotifyOnHdTicketHdSectionChanged(NotifyOnHdTicketHdSectionChangedRequest request);
        
        // CODEGEN: Zpráva NotifyOnHdTicketDeadlineChangedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketDeadlineChanged", ReplyAction="*")]
        NotifyOnHdTicketDeadlineChangedResponse NotifyOnHdTicketDeadlineChanged(NotifyOnHdTicketDeadlineChangedRequest request);
        
        // CODEGEN: Zpráva NotifySubscribersOnHdTicketDeadlineChangedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifySubscribersOnHdTicketDeadlineChanged", ReplyAction="*")]
        NotifySubscribersOnHdTicketDeadlineChangedResponse NotifySubscribersOnHdTicketDeadlineChanged(NotifySubscribersOnHdTicketDeadlineChangedRequest request);
        
        // CODEGEN: Zpráva NotifyOnHdTicketUserOpenRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketUserOpen", ReplyAction="*")]
        NotifyOnHdTicketUserOpenResponse NotifyOnHdTicketUserOpen(NotifyOnHdTicketUserOpenRequest request);
        
        // CODEGEN: Zpráva NotifyOnHdTicketSolverOpenRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyOnHdTicketSolverOpen", ReplyAction="*")]
        NotifyOnHdTicketSolverOpenResponse NotifyOnHdTicketSolverOpen(NotifyOnHdTicketSolverOpenRequest request);
        
        // CODEGEN: Zpráva NotifySubscribersOnHdTicketOpenRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifySubscribersOnHdTicketOpen", ReplyAction="*")]
        NotifySubscribersOnHdTicketOpenResponse NotifySubscribersOnHdTicketOpen(NotifySubscribersOnHdTicketOpenRequest request);
        
        // CODEGEN: Zpráva NotifyUserOnMessageRejectedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyUserOnMessageRejected", ReplyAction="*")]
        NotifyUserOnMessageRejectedResponse NotifyUserOnMessageRejected(NotifyUserOnMessageRejectedRequest request);
        
        // CODEGEN: Zpráva NotifyUserOnOpenRejectedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/NotifyUserOnOpenRejected", ReplyAction="*")]
        NotifyUserOnOpenRejectedResponse NotifyUserOnOpenRejected(NotifyUserOnOpenRejectedRequest request);
        
        // CODEGEN: Zpráva SendNonSummaryAlertRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SendNonSummaryAlert", ReplyAction="*")]
        void SendNonSummaryAlert(int nAlertId);
        
        // CODEGEN: Zpráva SendCheckSettingsAlertRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SendCheckSettingsAlert", ReplyAction="*")]
        void SendCheckSettingsAlert();
        
        // CODEGEN: Zpráva SendSummaryAlertRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SendSummaryAlert", ReplyAction="*")]
        void SendSummaryAlert(int nAlertId);

        // CODEGEN: Zpráva DisplayTicketAlertRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/DisplayTicketAlert", ReplyAction="*")]
        void DisplayTicketAlert(int rule);

        // CODEGEN: Zpráva GetServiceDeskPortalUrlRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetServiceDeskPortalUrl", ReplyAction="*")]
        GetServiceDeskPortalUrlResponse GetServiceDeskPortalUrl(GetServiceDeskPortalUrlRequest request);
        
        // CODEGEN: Zpráva IsExistingTicketRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/IsExistingTicket", ReplyAction="*")]
        bool IsExistingTicket(int ticketId);
        
        // CODEGEN: Zpráva GetTicketByMessageTagRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetTicketByMessageTag", ReplyAction="*")]
        GetTicketByMessageTagResponse GetTicketByMessageTag(GetTicketByMessageTagRequest request);
        
        // CODEGEN: Zpráva GetWebServiceVersionRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetWebServiceVersion", ReplyAction="*")]
        GetWebServiceVersionResponse GetWebServiceVersion(GetWebServiceVersionRequest request);
        
        // CODEGEN: Zpráva FindPersonRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/FindPerson", ReplyAction="*")]
        FindPersonResponse FindPerson(FindPersonRequest request);
        
        // CODEGEN: Zpráva ResolveTicketRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/ResolveTicket", ReplyAction="*")]
        ResolveTicketResponse ResolveTicket(ResolveTicketRequest request);
        
        // CODEGEN: Zpráva ReadColumnRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/ReadColumn", ReplyAction="*")]
        ReadColumnResponse ReadColumn(ReadColumnRequest request);
        
        // CODEGEN: Zpráva WriteColumnRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/WriteColumn", ReplyAction="*")]
        WriteColumnResponse WriteColumn(WriteColumnRequest request);
        
        // CODEGEN: Zpráva CreateTicketRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/CreateTicket", ReplyAction="*")]
        CreateTicketResponse CreateTicket(CreateTicketRequest request);
        
        // CODEGEN: Zpráva BeginUploadRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/BeginUpload", ReplyAction="*")]
        BeginUploadResponse BeginUpload(BeginUploadRequest request);

        // CODEGEN: Zpráva UploadDataPartRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/UploadDataPart", ReplyAction="*")]
        UploadDataPartResponse UploadDataPart(UploadDataPartRequest request);
        
        // CODEGEN: Zpráva EndUploadRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/EndUpload", ReplyAction="*")]
        EndUploadResponse EndUpload(EndUploadRequest request);
        
        // CODEGEN: Zpráva EndEmailUploadRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/EndEmailUpload", ReplyAction="*")]
        int EndEmailUpload(System.Guid sessionId, int partsCount);
        
        // CODEGEN: Zpráva CancelUploadRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/CancelUpload", ReplyAction="*")]
        void CancelUpload(System.Guid sessionId);
        
        // CODEGEN: Zpráva GetLastSectionChangeRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetLastSectionChange", ReplyAction="*")]
        System.DateTime GetLastSectionChange();
        
        // CODEGEN: Zpráva GetHdSectionsListRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetHdSectionsList", ReplyAction="*")]
        GetHdSectionsListResponse GetHdSectionsList(GetHdSectionsListRequest request);
        
        // CODEGEN: Zpráva CreateActRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/CreateAct", ReplyAction="*")]
        CreateActResponse CreateAct(CreateActRequest request);
        
        // CODEGEN: Zpráva GetPersonNameFromMailRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetPersonNameFromMail", ReplyAction="*")]
        GetPersonNameFromMailResponse GetPersonNameFromMail(GetPersonNameFromMailRequest request);
        
        // CODEGEN: Zpráva IsActivatedRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/IsActivated", ReplyAction="*")]
        bool IsActivated(int moduleId);
        
        // CODEGEN: Zpráva GetPersonCommunicationTicketsRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetPersonCommunicationTickets", ReplyAction="*")]
        GetPersonCommunicationTicketsResponse GetPersonCommunicationTickets(GetPersonCommunicationTicketsRequest request);
        
        // CODEGEN: Zpráva AssignTicketToSolverRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/AssignTicketToSolver", ReplyAction="*")]
        AssignTicketToSolverResponse AssignTicketToSolver(AssignTicketToSolverRequest request);
        
        // CODEGEN: Zpráva SetTicketStateRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SetTicketState", ReplyAction="*")]
        void SetTicketState(int ticketId, int personId, int newStateId);
        
        // CODEGEN: Zpráva GetTicketStateAfterAssignToSolverRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetTicketStateAfterAssignToSolver", ReplyAction="*")]
        int GetTicketStateAfterAssignToSolver(int ticketId);
        
        // CODEGEN: Zpráva SendNewsRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SendNews", ReplyAction="*")]
        SendNewsResponse SendNews(SendNewsRequest request);
        
        // CODEGEN: Zpráva SendProviderNewsRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SendProviderNews", ReplyAction="*")]
        void SendProviderNews(int newsId, int sendTo);
        
        // CODEGEN: Zpráva IsConnectedToDbRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/IsConnectedToDb", ReplyAction="*")]
        IsConnectedToDbResponse IsConnectedToDb(IsConnectedToDbRequest request);
        
        // CODEGEN: Zpráva HasPersonSlaInSectionRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/HasPersonSlaInSection", ReplyAction="*")]
        bool HasPersonSlaInSection(int personId, int sectionId);
        
        // CODEGEN: Zpráva CreateTicketRelationRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/CreateTicketRelation", ReplyAction="*")]
        int CreateTicketRelation(int beginTicketId, int endTicketId, int ticketRelationTypeId, int personId);
        
        // CODEGEN: Zpráva CreatePersonRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/CreatePerson", ReplyAction="*")]
        CreatePersonResponse CreatePerson(CreatePersonRequest request);
        
        // CODEGEN: Zpráva AddPersonToGroupRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/AddPersonToGroup", ReplyAction="*")]
        void AddPersonToGroup(int personId, int roleId);
        
        // CODEGEN: Zpráva IsPersonMemberOfGroupRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/IsPersonMemberOfGroup", ReplyAction="*")]
        bool IsPersonMemberOfGroup(int personId, int roleId);
        
        // CODEGEN: Zpráva RemovePersonFromGroupRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/RemovePersonFromGroup", ReplyAction="*")]
        void RemovePersonFromGroup(int personId, int roleId);
        
        // CODEGEN: Zpráva LogAuditRecordRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/LogAuditRecord", ReplyAction="*")]
        LogAuditRecordResponse LogAuditRecord(LogAuditRecordRequest request);
        
        // CODEGEN: Zpráva SendPeriodicAlertRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/SendPeriodicAlert", ReplyAction="*")]
        void SendPeriodicAlert(int alertId);

        // CODEGEN: Zpráva GetPersonListRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetPersonList", ReplyAction="*")]
        GetPersonListResponse GetPersonList(GetPersonListRequest request);

        // CODEGEN: Zpráva GetPersonGroupListRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetPersonGroupList", ReplyAction="*")]
        GetPersonGroupListResponse GetPersonGroupList(GetPersonGroupListRequest request);

        // CODEGEN: Zpráva GetTicketListRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetTicketList", ReplyAction="*")]
        GetTicketListResponse GetTicketList(GetTicketListRequest request);

        // CODEGEN: Zpráva GetTicketActListRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetTicketActList", ReplyAction="*")]
        GetTicketActListResponse GetTicketActList(GetTicketActListRequest request);
        
        // CODEGEN: Zpráva GetGroupListRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetGroupList", ReplyAction="*")]
        GetGroupListResponse GetGroupList(GetGroupListRequest request);
        
        // CODEGEN: Zpráva CreateGroupRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/CreateGroup", ReplyAction="*")]
        CreateGroupResponse CreateGroup(CreateGroupRequest request);
        
        // CODEGEN: Zpráva DeleteGroupRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý taký člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/DeleteGroup", ReplyAction="*")]
        void DeleteGroup(int roleId);

        // CODEGEN: Zpráva GetAzureApplicationOptionsRequest obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/GetAzureApplicationOptions", ReplyAction="*")]
        GetAzureApplicationOptionsResponse GetAzureApplicationOptions(GetAzureApplicationOptionsRequest request);

        // CODEGEN: Zpráva EvaluateRelatedTicketRules obsahuje členy, které označeny jako nulovatelné, nebo jsou vyžadovány. Každý takový člen musí mít odpovídající element Order.
        [System.ServiceModel.OperationContractAttribute(Action="http://www.mimerex.com/webservices/EvaluateRelatedTicketRules", ReplyAction="*")]
        void EvaluateRelatedTicketRules(int ticketId, int recursionDepth);
    }
}
