namespace ThemeChain {
    /// <summary>
    /// One static field, shared by every instance and subclass.
    /// </summary>
    public class ThemeBase {
        /// <summary>Where the theme's app is served.</summary>
        public static string AppUri;
    }
}
