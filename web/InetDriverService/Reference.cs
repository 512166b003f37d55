namespace InetDriverService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.controlhub.example/wcf/2008/08", ConfigurationName="InetDriverService.IWcfService")]
    public interface IWcfService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.controlhub.example/wcf/2008/08/IWcfService/GetMessages", ReplyAction="http://www.controlhub.example/wcf/2008/08/IWcfService/GetMessagesResponse")]
        string GetMessages();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.controlhub.example/wcf/2008/08/IWcfService/GetAppName", ReplyAction="http://www.controlhub.example/wcf/2008/08/IWcfService/GetAppNameResponse")]
        string GetAppName();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.controlhub.example/wcf/2008/08/IWcfService/StartStopDriverUpdates", ReplyAction="http://www.controlhub.example/wcf/2008/08/IWcfService/StartStopDriverUpdatesResponse")]
        int StartStopDriverUpdates(bool DoStart);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.controlhub.example/wcf/2008/08/IWcfService/GetSetPointValue", ReplyAction="http://www.controlhub.example/wcf/2008/08/IWcfService/GetSetPointValueResponse")]
        string GetSetPointValue(int custId, int jobId, int remotePtId, string overrideValue, bool isReadRequest, bool isPrivateIp);
    }
}
