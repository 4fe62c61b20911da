// Stand-in for the maker's Think.Binary library (not to be had): byte array and stream helpers. A magic int
// is four bytes, little-endian; a magic byte array is its length as a magic int, then its bytes.
using System;
using System.IO;
using System.Text;

namespace Think.Binary
{
    public static class BinaryExtensions
    {
        public static string ConvertByteArrayToString(this byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }

        public static string ConvertByteArrayToHexString(this byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public static void WriteMagicInt(this Stream stream, int value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 4);
        }

        public static void WriteMagicByteArray(this Stream stream, byte[] data)
        {
            stream.WriteMagicInt(data.Length);
            stream.Write(data, 0, data.Length);
        }

        public static int ReadMagicInt(this Stream stream)
        {
            var buffer = new byte[4];
            stream.ReadExactly(buffer, 0, 4);
            return BitConverter.ToInt32(buffer, 0);
        }

        public static byte[] ReadMagicByteArray(this Stream stream)
        {
            var data = new byte[stream.ReadMagicInt()];
            stream.ReadExactly(data, 0, data.Length);
            return data;
        }
    }
}
