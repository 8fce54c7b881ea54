using System;

namespace Md5
{
    /// <summary>
    /// Holds no fields, so every instance behaves identically.
    /// </summary>
    public class HexEncoder
    {
        #region Function

        #region Convert
        /// <summary>
        /// Returns the MD5 digest of the inLen bytes at @string as 32 lowercase hex digits.
        /// </summary>
        public unsafe string ConvertToHex(byte* @string, uint inLen)
        {
            MD5_CTX context;
            byte* digest = stackalloc byte[16];
            Module.MD5Init(&context);
            Module.MD5Update(&context, @string, inLen);
            Module.MD5Final(digest, &context);
            Module.MDPrint(digest);
            return new string(Module.hexDigest);
        }
        #endregion
        #endregion
    }
}
