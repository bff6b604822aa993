namespace bm95chat.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("bm95chat.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static System.Drawing.Icon BM95 {
            get {
                object obj = ResourceManager.GetObject("BM95", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.IO.UnmanagedMemoryStream chat_inbound {
            get {
                return ResourceManager.GetStream("chat_inbound", resourceCulture);
            }
        }
        
        internal static System.IO.UnmanagedMemoryStream chat_outbound {
            get {
                return ResourceManager.GetStream("chat_outbound", resourceCulture);
            }
        }
        
        internal static System.IO.UnmanagedMemoryStream contacts_offline {
            get {
                return ResourceManager.GetStream("contacts_offline", resourceCulture);
            }
        }
        
        internal static System.IO.UnmanagedMemoryStream contacts_online {
            get {
                return ResourceManager.GetStream("contacts_online", resourceCulture);
            }
        }
        
        internal static System.IO.UnmanagedMemoryStream meta_offline {
            get {
                return ResourceManager.GetStream("meta_offline", resourceCulture);
            }
        }
        
        internal static System.IO.UnmanagedMemoryStream meta_online {
            get {
                return ResourceManager.GetStream("meta_online", resourceCulture);
            }
        }
    }
}
