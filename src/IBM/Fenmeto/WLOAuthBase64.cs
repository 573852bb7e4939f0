/*
 * Produces URL-safe Base64 by swapping + and / for - and _, keeping any = padding.
 */
using System;

namespace IBM.Fenmeto
{
    class WLOAuthBase64
    {
        public static String encodeUrlSafe(byte[] input)
        {
            return Convert.ToBase64String(input).Replace('+', '-').Replace('/', '_');

        }
    }
}    
