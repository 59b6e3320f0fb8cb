namespace TF6420DBSrv.Errors.Core.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ServerErrorMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal ServerErrorMessages() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("TF6420DBSrv.Errors.Core.Resources.ServerErrorMessages", typeof(ServerErrorMessages).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static string Warning_OledbNotSupported {
            get {
                return ResourceManager.GetString("Warning_OledbNotSupported");
            }
        }
    }
}
