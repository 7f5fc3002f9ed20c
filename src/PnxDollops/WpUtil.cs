using jQueryApi;

namespace PnxDollops {
    public static class WpUtil {
        /// <summary>The element's position within its offset parent.</summary>
        public static jQueryPosition GetPosition(jQueryObject el) {
            return el.Position();
        }
    }
}
