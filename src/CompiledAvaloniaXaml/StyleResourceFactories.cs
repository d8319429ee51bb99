/*
 * Builds the solid colour brushes of the style resources, one factory per key. Each factory
 * ignores the service provider and returns a new immutable brush from a 32-bit ARGB value.
 */
using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Pinceaux de AppStyles, construits à la première recherche de leur clé.
    /// </summary>
    internal static class StyleResourceFactories
    {
        /// <summary>
        /// Values are ARGB with alpha in the high byte. Every brush here has alpha 0xFF, fully
        /// opaque, except ShadowBrush. The hover and active brushes are separate values, so
        /// retuning the primary colour means editing all three.
        /// </summary>
        public static object BuildPrimaryBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF1565C0);
        public static object BuildPrimaryHoverBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF0F58AD);
        public static object BuildPrimaryActiveBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF0D47A1);
        public static object BuildBackgroundBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFF5F7FA);
        /// <summary>
        /// Sidebar and card brushes hold the same value but are separate keys, so either can change
        /// without touching the other.
        /// </summary>
        public static object BuildSidebarBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFFFFFFF);
        public static object BuildCardBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFFFFFFF);
        public static object BuildTextPrimaryBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF1F2937);
        public static object BuildTextSecondaryBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF4B5563);
        public static object BuildTextMutedBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF9CA3AF);
        public static object BuildBorderBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFE0E6ED);
        /// <summary>
        /// Alpha 0x1A is 26 out of 255, about 10 % opacity, so the shadow blends with what lies
        /// beneath it instead of painting solid black.
        /// </summary>
        public static object BuildShadowBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0x1A000000);
        public static object BuildSuccessBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF2E7D32);
        public static object BuildWarningBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFF57C00);
        public static object BuildDangerBrush(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFC62828);
    }
}
