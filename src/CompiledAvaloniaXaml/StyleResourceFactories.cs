using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Pinceaux de AppStyles, construits à la première recherche de leur clé.
    /// </summary>
    internal static class StyleResourceFactories
    {
        public static object Build_1(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF1565C0);  // PrimaryBrush
        public static object Build_2(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF0F58AD);  // PrimaryHoverBrush
        public static object Build_3(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF0D47A1);  // PrimaryActiveBrush
        public static object Build_4(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFF5F7FA);  // BackgroundBrush
        public static object Build_5(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFFFFFFF);  // SidebarBrush
        public static object Build_6(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFFFFFFF);  // CardBrush
        public static object Build_7(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF1F2937);  // TextPrimaryBrush
        public static object Build_8(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF4B5563);  // TextSecondaryBrush
        public static object Build_9(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF9CA3AF);  // TextMutedBrush
        public static object Build_10(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFE0E6ED); // BorderBrush
        public static object Build_11(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0x1A000000); // ShadowBrush
        public static object Build_12(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFF2E7D32); // SuccessBrush
        public static object Build_13(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFF57C00); // WarningBrush
        public static object Build_14(global::System.IServiceProvider? serviceProvider) => new ImmutableSolidColorBrush(0xFFC62828); // DangerBrush
    }
}
