using System;
using System.Text;
using Md5;

namespace Md5Example
{
    /// <summary>
    /// Prints the MD5 digest of each command-line argument's UTF-8 bytes, one line each.
    /// </summary>
    static class Program
    {
        static unsafe void Main(string[] args)
        {
            var encoder = new HexEncoder();
            foreach (string argument in args)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(argument);
                fixed (byte* input = bytes)
                {
                    Console.WriteLine(encoder.ConvertToHex(input, (uint)bytes.Length));
                }
            }
        }
    }
}
