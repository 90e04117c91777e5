/*
 * Produces a random eight-digit number from four cryptographically random bytes.
 */
using System;
using System.Security.Cryptography;

namespace EmissorNF
{
    public class GeradorcNF
    {
        public static int GeneratecNF()
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator ran = RandomNumberGenerator.Create())
            {
                ran.GetBytes(bytes);
            }
            // The remainder runs from 0 to 89999998, so adding 10000000 gives 10000000 to
            // 99999998, always eight digits.
            return 10000000 + (int)(BitConverter.ToUInt32(bytes, 0) % 89999999u);
        }
    }
}
