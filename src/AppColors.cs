namespace WelviRo
{
    /// <summary>Resource keys of the theme brushes for status texts.</summary>
    public static class AppColors
    {
        public static string StatusSuccess => "SuccessBrush";
        public static string StatusError => "ErrorBrush";
        public static string StatusWarning => "WarningBrush";
    }
}
