using System;
using System.Collections.Generic;

namespace SelteRo.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text cut into consecutive blocks of at most blockSize characters.
        /// </summary>
        public static IEnumerable<string> SplitIntoBlocks(this string value, int blockSize)
        {
            for (var i = 0; i < value.Length; i += blockSize)
            {
                yield return value.Substring(i, Math.Min(blockSize, value.Length - i));
            }
        }
    }
}
