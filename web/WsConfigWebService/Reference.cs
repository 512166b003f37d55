/*
 * Declares eleven delegate types, each fixing the signature a completion handler must have: a void
 * method taking an object sender and an event-arguments object whose type carries the same
 * operation name as the delegate. The namespace holds no state, methods or required call order. A
 * method can be attached wherever one of these delegate types is expected when its two parameters
 * accept the sender and that matching args type.
 */
namespace WsConfigWebService {
    
    
    /// <summary>
    /// Each attribute marks the delegate below it as tool-generated by System.Web.Services. Hand
    /// edits here must keep every handler signature paired with its matching args type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void GetDataSetCompletedEventHandler(object sender, GetDataSetCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void GetHmiDirStructureCompletedEventHandler(object sender, GetHmiDirStructureCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void MakeCompletedEventHandler(object sender, MakeCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void RebootCompletedEventHandler(object sender, RebootCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void SyncCompletedEventHandler(object sender, SyncCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void getAllTreesCompletedEventHandler(object sender, getAllTreesCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void getDDNSWebAddressListCompletedEventHandler(object sender, getDDNSWebAddressListCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void getMainPropCompletedEventHandler(object sender, getMainPropCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void getTreeXmlCompletedEventHandler(object sender, getTreeXmlCompletedEventArgs e);
    
    /// <summary>
    /// Lowercase names such as size and getTreeXml are kept exactly as they stand, and C#
    /// identifiers are case-sensitive, so callers must use this casing.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void sizeCompletedEventHandler(object sender, sizeCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void updateTreeFileCompletedEventHandler(object sender, updateTreeFileCompletedEventArgs e);
}
