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
        public void ConvertToHex(byte @string, uint inLen)
        {
        }
        #endregion
        #endregion
    }
}
