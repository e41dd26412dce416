using CommunityToolkit.Maui.SourceGenerators.Attributes;

namespace Microsoft.Maui.Controls;

[TextColorTo]
public static partial class ColorAnimationExtensions;
