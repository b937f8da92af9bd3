/*
 * Wraps a string in a tuple whose flag is always true.
 */
namespace VALNOTRA.Desktop.Pages {
    public partial class SessionsPage {
        private sealed partial class jj {
            /// <summary>
            /// A null or empty value is still paired with true; the string is not checked.
            /// </summary>
            private static System.ValueTuple<string, bool> ToEnabledPair(string value) {
                return new System.ValueTuple<string, bool>(value, true);
            }
        }
    }
}
