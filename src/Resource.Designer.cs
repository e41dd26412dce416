#pragma warning disable 1591

namespace TraceTrainerNet8 {
	
	
	/// <summary>
	///  This file is regenerated during each build to 'reflect' your resources in a compile-time checkable way.
	///  Of particular interest is the R.id class, which becomes populated with references to all of your ids --
	///  as defined in /Resources/values/ids.xml
	///  
	///  It also contains pointers to other resource files, such as R.layout, R.string, R.drawable, et al.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
	}
}
#pragma warning restore 1591
