// Stand-in for the maker's Think.Strings library (not to be had): the string helpers that src calls.
using System;
using System.Text;

namespace Think.Strings
{
    public static class StringExtensions
    {
        public static string IsNullOrEmpty(this string value, Func<string> other)
        {
            return String.IsNullOrEmpty(value) ? other() : value;
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !String.IsNullOrEmpty(value);
        }

        public static byte[] ConvertStringToByteArray(this string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }
    }
}
