// Stand-in for CsWinRT's WinRT.GeneratedBindableCustomPropertyAttribute, which is not served here.
// On Windows it has CsWinRT generate the binding metadata for a class; Uno's bindings read the
// class through reflection, so the marker needs no generator behind it.
namespace WinRT;

[AttributeUsage(AttributeTargets.Class)]
public sealed class GeneratedBindableCustomPropertyAttribute : Attribute
{
}
