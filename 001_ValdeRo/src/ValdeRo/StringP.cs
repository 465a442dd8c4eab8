/*
 * Wraps one string so methods can hand text back through it.
 */
namespace ValdeRo {
    public class StringP {
        public string str;
    }
}
