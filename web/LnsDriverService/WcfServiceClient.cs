namespace LnsDriverService {
    
    
    /// <summary>The client of the LonWorks LNS driver service; its endpoint comes from the configuration file.</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class WcfServiceClient : System.ServiceModel.ClientBase<LnsDriverService.IWcfService> {
        
        public WcfServiceClient() {
        }
        
        public string GetValue(int functionNumber, string address) {
            return base.Channel.GetValue(functionNumber, address);
        }
        
        public string SetValue(int functionNumber, string address, string overrideValue) {
            return base.Channel.SetValue(functionNumber, address, overrideValue);
        }
    }
}
