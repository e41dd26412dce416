using CommunityToolkit.Maui.Core.Views;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.SourceGenerators.Attributes;

namespace Microsoft.Maui.Controls;

[TextColorTo]
public static partial class ColorAnimationExtensions;
