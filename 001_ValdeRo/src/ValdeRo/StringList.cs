/*
 * Holds a fixed 236-slot string array that callers fill in place.
 */
namespace ValdeRo {
    public class StringList {
        public string[] list = new string[ 236 ];
    }
}
