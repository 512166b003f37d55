namespace LnsDriverService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="LnsDriverService.IWcfService")]
    public interface IWcfService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetVariableValue2", ReplyAction="http://tempuri.org/IWcfService/SetVariableValue2Response")]
        string SetVariableValue2(string channelName, string deviceName, string value, string varName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetConfigPropsFromDevice", ReplyAction="http://tempuri.org/IWcfService/GetConfigPropsFromDeviceResponse")]
        string GetConfigPropsFromDevice(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetConfigPropsToDevice", ReplyAction="http://tempuri.org/IWcfService/SetConfigPropsToDeviceResponse")]
        string SetConfigPropsToDevice(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/getXmlDevice", ReplyAction="http://tempuri.org/IWcfService/getXmlDeviceResponse")]
        string getXmlDevice(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/Device_DeCommission", ReplyAction="http://tempuri.org/IWcfService/Device_DeCommissionResponse")]
        string Device_DeCommission(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceNeuronId", ReplyAction="http://tempuri.org/IWcfService/GetDeviceNeuronIdResponse")]
        string GetDeviceNeuronId(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceDescription", ReplyAction="http://tempuri.org/IWcfService/GetDeviceDescriptionResponse")]
        string GetDeviceDescription(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceHasBeenCommissioned", ReplyAction="http://tempuri.org/IWcfService/GetDeviceHasBeenCommissionedResponse")]
        string GetDeviceHasBeenCommissioned(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceHandle", ReplyAction="http://tempuri.org/IWcfService/GetDeviceHandleResponse")]
        int GetDeviceHandle(int channelHandle, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceNodeId", ReplyAction="http://tempuri.org/IWcfService/GetDeviceNodeIdResponse")]
        string GetDeviceNodeId(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceProgramId", ReplyAction="http://tempuri.org/IWcfService/GetDeviceProgramIdResponse")]
        string GetDeviceProgramId(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceState", ReplyAction="http://tempuri.org/IWcfService/GetDeviceStateResponse")]
        string GetDeviceState(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceSubsystem", ReplyAction="http://tempuri.org/IWcfService/GetDeviceSubsystemResponse")]
        string GetDeviceSubsystem(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceAppImagePath", ReplyAction="http://tempuri.org/IWcfService/GetDeviceAppImagePathResponse")]
        string GetDeviceAppImagePath(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetDeviceClearStatus", ReplyAction="http://tempuri.org/IWcfService/SetDeviceClearStatusResponse")]
        string SetDeviceClearStatus(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetDeviceTest", ReplyAction="http://tempuri.org/IWcfService/SetDeviceTestResponse")]
        string SetDeviceTest(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetDeviceWink", ReplyAction="http://tempuri.org/IWcfService/SetDeviceWinkResponse")]
        string SetDeviceWink(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceLastTestInfo", ReplyAction="http://tempuri.org/IWcfService/GetDeviceLastTestInfoResponse")]
        string GetDeviceLastTestInfo(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetDeviceName", ReplyAction="http://tempuri.org/IWcfService/SetDeviceNameResponse")]
        string SetDeviceName(string channelName, string deviceName, string deviceNewName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetDeviceStateOnline", ReplyAction="http://tempuri.org/IWcfService/SetDeviceStateOnlineResponse")]
        string SetDeviceStateOnline(string strChannel, string strDevice);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetSubsystems", ReplyAction="http://tempuri.org/IWcfService/GetSubsystemsResponse")]
        string GetSubsystems();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDeviceTemplates", ReplyAction="http://tempuri.org/IWcfService/GetDeviceTemplatesResponse")]
        string GetDeviceTemplates();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/MakeConnectionTemplates", ReplyAction="http://tempuri.org/IWcfService/MakeConnectionTemplatesResponse")]
        string MakeConnectionTemplates();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetCreditInfo", ReplyAction="http://tempuri.org/IWcfService/GetCreditInfoResponse")]
        string GetCreditInfo();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetUNVT_RegIO", ReplyAction="http://tempuri.org/IWcfService/SetUNVT_RegIOResponse")]
        string SetUNVT_RegIO(int deviceHandleVariableIsOn, int channelHandleDeviceIsOn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetValue", ReplyAction="http://tempuri.org/IWcfService/GetValueResponse")]
        string GetValue(int functionNumber, string address);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetValue", ReplyAction="http://tempuri.org/IWcfService/SetValueResponse")]
        string SetValue(int functionNumber, string address, string overrideValue);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetPointStatus", ReplyAction="http://tempuri.org/IWcfService/GetPointStatusResponse")]
        string GetPointStatus(int pointId, int whatToGet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/DoWork", ReplyAction="http://tempuri.org/IWcfService/DoWorkResponse")]
        string DoWork();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetChannelHandleFromName", ReplyAction="http://tempuri.org/IWcfService/GetChannelHandleFromNameResponse")]
        int GetChannelHandleFromName(string channelName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetChannels", ReplyAction="http://tempuri.org/IWcfService/GetChannelsResponse")]
        string GetChannels();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetDevices", ReplyAction="http://tempuri.org/IWcfService/GetDevicesResponse")]
        string GetDevices(string channelName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetVariableValueByProgName", ReplyAction="http://tempuri.org/IWcfService/GetVariableValueByProgNameResponse")]
        string GetVariableValueByProgName(string channelName, string deviceName, string variable_ProgName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetVariableValueByGivenName", ReplyAction="http://tempuri.org/IWcfService/GetVariableValueByGivenNameResponse")]
        string GetVariableValueByGivenName(string channelName, string deviceName, string variable_GivenName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetVariables1", ReplyAction="http://tempuri.org/IWcfService/GetVariables1Response")]
        string GetVariables1(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetVariables2", ReplyAction="http://tempuri.org/IWcfService/GetVariables2Response")]
        string GetVariables2(string channelName, string deviceName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetFunctionalBlocksProgrammaticNames", ReplyAction="http://tempuri.org/IWcfService/GetFunctionalBlocksProgrammaticNamesResponse")]
        string GetFunctionalBlocksProgrammaticNames(string channelName, string deviceName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetNetworkVariableType1", ReplyAction="http://tempuri.org/IWcfService/GetNetworkVariableType1Response")]
        string GetNetworkVariableType1(string channelName, string deviceName, string varName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetNetworkVariableType2", ReplyAction="http://tempuri.org/IWcfService/GetNetworkVariableType2Response")]
        string GetNetworkVariableType2(string channelName, string deviceName, string varName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetNetworkVariableType1", ReplyAction="http://tempuri.org/IWcfService/SetNetworkVariableType1Response")]
        string SetNetworkVariableType1(string channelName, string deviceName, string varName, short typeId, string typeName, short typeScope, string programId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetNetworkVariableType2", ReplyAction="http://tempuri.org/IWcfService/SetNetworkVariableType2Response")]
        string SetNetworkVariableType2(string channelName, string deviceName, string varName, string lonMarkObject, short typeId, string typeName, short typeScope, string programId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetRegSeries", ReplyAction="http://tempuri.org/IWcfService/GetRegSeriesResponse")]
        short GetRegSeries(string channelName, string deviceName, int startBase, int offsetStartingWOne);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetRegSeries", ReplyAction="http://tempuri.org/IWcfService/SetRegSeriesResponse")]
        string SetRegSeries(string channelName, string deviceName, int startBase, int offsetStartingWOne, short valueToWrite);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetVariableValue1", ReplyAction="http://tempuri.org/IWcfService/GetVariableValue1Response")]
        string GetVariableValue1(string channelName, string deviceName, string variableName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetVariableValue2", ReplyAction="http://tempuri.org/IWcfService/GetVariableValue2Response")]
        string GetVariableValue2(string channelName, string deviceName, string varName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetConfigValueByProgrammaticName", ReplyAction="http://tempuri.org/IWcfService/GetConfigValueByProgrammaticNameResponse")]
        string GetConfigValueByProgrammaticName(string channelName, string deviceName, string configPropName, string nvProgrammaticName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetConfigValue1", ReplyAction="http://tempuri.org/IWcfService/GetConfigValue1Response")]
        string GetConfigValue1(string channelName, string deviceName, string configPropName, string varName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetConfigValue2", ReplyAction="http://tempuri.org/IWcfService/GetConfigValue2Response")]
        string GetConfigValue2(string configPropName, string channelName, string deviceName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetConfigValue3", ReplyAction="http://tempuri.org/IWcfService/GetConfigValue3Response")]
        string GetConfigValue3(string channelName, string deviceName, string configPropName, string varName, int dumbInt);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/GetConfigValue4", ReplyAction="http://tempuri.org/IWcfService/GetConfigValue4Response")]
        string GetConfigValue4(string channelName, string deviceName, string configPropName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetConfigValue1", ReplyAction="http://tempuri.org/IWcfService/SetConfigValue1Response")]
        string SetConfigValue1(string channelName, string deviceName, string value, string configPropName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetConfigValue2", ReplyAction="http://tempuri.org/IWcfService/SetConfigValue2Response")]
        string SetConfigValue2(string channelName, string deviceName, string value, string configPropName, string varName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetConfigValue3", ReplyAction="http://tempuri.org/IWcfService/SetConfigValue3Response")]
        string SetConfigValue3(string channelName, string deviceName, string value, string configPropName, string varName, string lonMarkObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetConfigValue4", ReplyAction="http://tempuri.org/IWcfService/SetConfigValue4Response")]
        string SetConfigValue4(string configPropName, string channelName, string deviceName, string lonMarkObject, string value, int dumbInt);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetConfigValueByNvProgrammaticName", ReplyAction="http://tempuri.org/IWcfService/SetConfigValueByNvProgrammaticNameResponse")]
        string SetConfigValueByNvProgrammaticName(string channelName, string deviceName, string value, string configPropName, string variable_ProgName, string lonMarkObject_ProgName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWcfService/SetVariableValue1", ReplyAction="http://tempuri.org/IWcfService/SetVariableValue1Response")]
        string SetVariableValue1(string channelName, string deviceName, string value, string varName);
    }
}
