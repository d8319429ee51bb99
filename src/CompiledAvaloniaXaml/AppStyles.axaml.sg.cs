/*
 * Builds the app's shared style sheet in code. Initialize fills the Styles object's resource
 * dictionary with named brushes, spacing, thickness, font-size and corner-radius values, then adds
 * control styles that read some of those entries back through FindResource. Create makes a fresh
 * Styles and runs Initialize on it. Order matters: FindResource resolves a value when each Setter
 * is built, so resources must be registered before the styles that use them, and a missing key
 * silently gives null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// AppStyles
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class AppStyles
    {
        /// <summary>
        /// Populate
        /// </summary>
        public static void Initialize(global::System.IServiceProvider serviceProvider, global::Avalonia.Styling.Styles styles)
        {
            // The explicit cast throws InvalidCastException if Resources is any other
            // IResourceDictionary implementation.
            var resources = (ResourceDictionary)styles.Resources;

            // Each brush is registered deferred, so its factory runs when the key is resolved
            // rather than here. The lambda ignores its own argument and uses the captured
            // serviceProvider instead.
            resources.AddDeferred("PrimaryBrush", _ => StyleResourceFactories.BuildPrimaryBrush(serviceProvider));
            resources.AddDeferred("PrimaryHoverBrush", _ => StyleResourceFactories.BuildPrimaryHoverBrush(serviceProvider));
            resources.AddDeferred("PrimaryActiveBrush", _ => StyleResourceFactories.BuildPrimaryActiveBrush(serviceProvider));
            resources.AddDeferred("BackgroundBrush", _ => StyleResourceFactories.BuildBackgroundBrush(serviceProvider));
            resources.AddDeferred("SidebarBrush", _ => StyleResourceFactories.BuildSidebarBrush(serviceProvider));
            resources.AddDeferred("CardBrush", _ => StyleResourceFactories.BuildCardBrush(serviceProvider));
            resources.AddDeferred("TextPrimaryBrush", _ => StyleResourceFactories.BuildTextPrimaryBrush(serviceProvider));
            resources.AddDeferred("TextSecondaryBrush", _ => StyleResourceFactories.BuildTextSecondaryBrush(serviceProvider));
            resources.AddDeferred("TextMutedBrush", _ => StyleResourceFactories.BuildTextMutedBrush(serviceProvider));
            resources.AddDeferred("BorderBrush", _ => StyleResourceFactories.BuildBorderBrush(serviceProvider));
            resources.AddDeferred("ShadowBrush", _ => StyleResourceFactories.BuildShadowBrush(serviceProvider));
            resources.AddDeferred("SuccessBrush", _ => StyleResourceFactories.BuildSuccessBrush(serviceProvider));
            resources.AddDeferred("WarningBrush", _ => StyleResourceFactories.BuildWarningBrush(serviceProvider));
            resources.AddDeferred("DangerBrush", _ => StyleResourceFactories.BuildDangerBrush(serviceProvider));

            // The d suffix stores these as boxed doubles rather than ints, matching double-typed
            // layout properties.
            resources.Add("SpacingXS", 4d);
            resources.Add("SpacingSM", 8d);
            resources.Add("SpacingMD", 16d);
            resources.Add("SpacingLG", 24d);
            resources.Add("SpacingXL", 32d);

            // The uniform thicknesses follow the same 4/8/16/24/32 scale as the spacing values.
            // ThicknessLG is the card padding.
            resources.Add("ThicknessXS", new Thickness(4));
            resources.Add("ThicknessSM", new Thickness(8));
            resources.Add("ThicknessMD", new Thickness(16));
            resources.Add("ThicknessLG", new Thickness(24));
            resources.Add("ThicknessXL", new Thickness(32));

            resources.Add("FontSizeXS", 11d);
            resources.Add("FontSizeSM", 13d);
            resources.Add("FontSizeMD", 15d);
            resources.Add("FontSizeLG", 18d);
            resources.Add("FontSizeXL", 24d);
            resources.Add("FontSizeXXL", 28d);

            // RadiusMD is used by the card style and RadiusSM by nav tabs.
            resources.Add("RadiusSM", new CornerRadius(4));
            resources.Add("RadiusMD", new CornerRadius(8));
            resources.Add("RadiusLG", new CornerRadius(12));

            // Bordered panels with the card class get the card brush, a 1-pixel border, 8-pixel
            // corners, 24-pixel padding and a soft drop shadow. Any resource lookup that fails
            // leaves that setter's value null.
            styles.Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindResource(styles, "CardBrush")),
                    new Setter(Border.BorderBrushProperty, FindResource(styles, "BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, FindResource(styles, "RadiusMD")),
                    new Setter(Decorator.PaddingProperty, FindResource(styles, "ThicknessLG")),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 2 8 0 #10000000")),
                }
            });

            // The base tab background is transparent so the pointerover and selected rules below
            // can replace it. Padding is 16 horizontally and 12 vertically.
            styles.Add(new Style(x => x.OfType<Border>().Class("nav-tab"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(Decorator.PaddingProperty, new Thickness(16, 12, 16, 12)),
                    new Setter(Layoutable.MarginProperty, new Thickness(8, 4, 8, 4)),
                    new Setter(Border.CornerRadiusProperty, FindResource(styles, "RadiusSM")),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                }
            });

            // The pointerover pseudo-class is passed through Class with its leading colon. Added
            // after the base nav-tab rule, so its background wins while the pointer is over a tab.
            styles.Add(new Style(x => x.OfType<Border>().Class("nav-tab").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE8EFF7)),
                }
            });

            // Added after the pointerover rule, so a selected tab keeps PrimaryBrush even while
            // hovered.
            styles.Add(new Style(x => x.OfType<Border>().Class("nav-tab").Class("selected"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindResource(styles, "PrimaryBrush")),
                }
            });

            // Applies to every TextBlock at any depth inside a tab, not only direct children.
            styles.Add(new Style(x => x.OfType<Border>().Class("nav-tab").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindResource(styles, "TextPrimaryBrush")),
                }
            });

            // Comes after the general tab text rule, so text in a selected tab turns white over
            // the primary background.
            styles.Add(new Style(x => x.OfType<Border>().Class("nav-tab").Class("selected").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(Colors.White)),
                }
            });

            // The TextBlock, Label and Button rules all reset font weight to Normal. Label and
            // Button set it through TemplatedControl.FontWeightProperty.
            styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
                }
            });

            styles.Add(new Style(x => x.OfType<Label>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                }
            });

            styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                }
            });

            // Placed after the plain TextBlock rule so a TextBlock with the title class ends up
            // SemiBold instead of Normal.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("title"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                }
            });
        }

        /// <summary>
        /// Build
        /// </summary>
        public static global::Avalonia.Styling.Styles Create(global::System.IServiceProvider serviceProvider)
        {
            // The new Styles starts empty, so every resource and style comes from Initialize.
            var styles = new global::Avalonia.Styling.Styles();
            Initialize(serviceProvider, styles);
            return styles;
        }

        /// <summary>
        /// Passes null as the theme variant. A failed lookup returns null instead of throwing, and
        /// that null becomes the setter's value.
        /// </summary>
        private static object? FindResource(global::Avalonia.Styling.Styles styles, string key) =>
            styles.TryGetResource(key, null, out var value) ? value : null;
    }
}
