/*
 * Declares nine completion-handler delegate types, each pairing an object sender with an
 * event-arguments type named after the same operation. No state, methods or call order exist here.
 * A handler fits when it returns void and accepts those two parameters.
 */
namespace WsPointsWebService {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void FlashPointOverrideCompletedEventHandler(object sender, FlashPointOverrideCompletedEventArgs e);
    
    /// <summary>
    /// Each delegate names its own args type. A handler for FlashPointValueAll therefore needs a
    /// second parameter that accepts FlashPointValueAllCompletedEventArgs; accepting
    /// FlashPointValueCompletedEventArgs is not enough.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void FlashPointValueAllCompletedEventHandler(object sender, FlashPointValueAllCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void FlashPointValueCompletedEventHandler(object sender, FlashPointValueCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void MakeVPCompletedEventHandler(object sender, MakeVPCompletedEventArgs e);
    
    /// <summary>
    /// Identifiers here are kept character for character, so code referencing this delegate must
    /// spell it exactly as declared.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void ProccessOptimumSSObjectCompletedEventHandler(object sender, ProccessOptimumSSObjectCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void deletePointCompletedEventHandler(object sender, deletePointCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void getPointCountCompletedEventHandler(object sender, getPointCountCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void getPointsByStatementCompletedEventHandler(object sender, getPointsByStatementCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4084.0")]
    public delegate void updatePointCompletedEventHandler(object sender, updatePointCompletedEventArgs e);
}
