namespace Launcher
{
    using System.Diagnostics;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;
    
	
	/// <summary>
	///一个强类型的资源类，用于查找本地化的字符串等。
	/// </summary>
	[GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[DebuggerNonUserCodeAttribute()]
	internal class LocalizedResources {
		
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal   LocalizedResources()  {
		}
		
		/// <summary>
		///返回此类使用的缓存 ResourceManager 实例。
		/// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		internal   static global::System.Resources.ResourceManager ResourceManager {
			get {
				if ((resourceMan == null || resourceMan.Equals(null))) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("\u00A0.\u1680", typeof(LocalizedResources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		/// 覆盖当前线程的 CurrentUICulture 属性，对
		///使用此强类型资源类的所有资源查找执行重写。
		/// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		internal   static global::System.Globalization.CultureInfo  Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
	}
}
