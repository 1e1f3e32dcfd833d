using System.Text;

namespace Ellenex.Misc
{
    /// <summary>
    /// Turns bytes received from devices into text. Each assembly that uses it compiles this file,
    /// so the class stays internal to each of them.
    /// </summary>
    internal static class ByteArrayConverter
    {
        /// <summary>
        /// Decodes length bytes from start as UTF-8, the coding of IO-Link text parameters.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes, int start, int length)
        {
            return Encoding.UTF8.GetString(bytes, start, length);
        }

        /// <summary>
        /// Decodes UTF-16LE text, such as the serial number a HID device reports, up to the zero
        /// padding that follows it.
        /// </summary>
        public static string UnicodeByteArrayToString(byte[] bytes)
        {
            string text = Encoding.Unicode.GetString(bytes);
            int end = text.IndexOf('\0');
            return (end < 0) ? text : text.Substring(0, end);
        }
    }
}
