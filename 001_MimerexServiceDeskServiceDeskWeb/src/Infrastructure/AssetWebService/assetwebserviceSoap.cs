namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.AssetWebService
{
    using System;
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;
    using System.ServiceModel;


    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://www.mimerex.com/webservices", ConfigurationName="Infrastructure.AssetWebService.assetwebserviceSoap")]
    public interface assetwebserviceSoap
    {
        [OperationContract(Action="http://www.mimerex.com/webservices/NextScheduledDetection", ReplyAction="*")]
        NextScheduledDetectionResponse NextScheduledDetection(NextScheduledDetectionRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/BeginDetection", ReplyAction="*")]
        BeginDetectionResponse BeginDetection(BeginDetectionRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/BeginDetectionUpload", ReplyAction="*")]
        BeginDetectionUploadResponse BeginDetectionUpload(BeginDetectionUploadRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/DetectionUploadPart", ReplyAction="*")]
        DetectionUploadPartResponse DetectionUploadPart(DetectionUploadPartRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/DetectionUploadComplete", ReplyAction="*")]
        DetectionUploadCompleteResponse DetectionUploadComplete(DetectionUploadCompleteRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/DetectionUploadCancel", ReplyAction="*")]
        DetectionUploadCancelResponse DetectionUploadCancel(DetectionUploadCancelRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/LogAuditRecord", ReplyAction="*")]
        LogAuditRecordResponse LogAuditRecord(LogAuditRecordRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/LogOn", ReplyAction="*")]
        LogOnResponse LogOn(LogOnRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/LogOnByToken", ReplyAction="*")]
        LogOnByTokenResponse LogOnByToken(LogOnByTokenRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/LogOnByAzureAccessToken", ReplyAction="*")]
        LogOnByAzureAccessTokenResponse LogOnByAzureAccessToken(LogOnByAzureAccessTokenRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetAzureApplicationOptions", ReplyAction="*")]
        GetAzureApplicationOptionsResponse GetAzureApplicationOptions(GetAzureApplicationOptionsRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/LogOff", ReplyAction="*")]
        LogOffResponse LogOff(LogOffRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetAccessToken", ReplyAction="*")]
        GetAccessTokenResponse GetAccessToken(GetAccessTokenRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetDataAsyncStart", ReplyAction="*")]
        GetDataAsyncStartResponse GetDataAsyncStart(GetDataAsyncStartRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetDataAsync", ReplyAction="*")]
        GetDataAsyncResponse GetDataAsync(GetDataAsyncRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetDataAsyncCancel", ReplyAction="*")]
        GetDataAsyncCancelResponse GetDataAsyncCancel(GetDataAsyncCancelRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetData", ReplyAction="*")]
        GetDataResponse GetData(GetDataRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/UpdateData", ReplyAction="*")]
        UpdateDataResponse UpdateData(UpdateDataRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetAppVersion", ReplyAction="*")]
        GetAppVersionResponse GetAppVersion(GetAppVersionRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/GetAppInstaller", ReplyAction="*")]
        GetAppInstallerResponse GetAppInstaller(GetAppInstallerRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/BeginTransaction", ReplyAction="*")]
        BeginTransactionResponse BeginTransaction(BeginTransactionRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/CommitTransaction", ReplyAction="*")]
        CommitTransactionResponse CommitTransaction(CommitTransactionRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/RollbackTransaction", ReplyAction="*")]
        RollbackTransactionResponse RollbackTransaction(RollbackTransactionRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/ConExecute", ReplyAction="*")]
        ConExecuteResponse ConExecute(ConExecuteRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/ConExecuteScalar", ReplyAction="*")]
        ConExecuteScalarResponse ConExecuteScalar(ConExecuteScalarRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/IsInterfaceActivated", ReplyAction="*")]
        IsInterfaceActivatedResponse IsInterfaceActivated(IsInterfaceActivatedRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/OnObjectPropertyModifying", ReplyAction="*")]
        OnObjectPropertyModifyingResponse OnObjectPropertyModifying(OnObjectPropertyModifyingRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/OnObjectPropertyModified", ReplyAction="*")]
        OnObjectPropertyModifiedResponse OnObjectPropertyModified(OnObjectPropertyModifiedRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/OnObjectMoving", ReplyAction="*")]
        OnObjectMovingResponse OnObjectMoving(OnObjectMovingRequest request);
        
        [OperationContract(Action="http://www.mimerex.com/webservices/OnObjectMoved", ReplyAction="*")]
        OnObjectMovedResponse OnObjectMoved(OnObjectMovedRequest request);
    }
}
