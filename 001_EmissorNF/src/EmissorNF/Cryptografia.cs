using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EmissorNF
{
    /// <summary>
    /// Cifragem de Strings
    /// </summary>
    public class Cryptografia
    {
        //Gera o hash SHA-1 em hexadecimal maiusculo
        public static string GetHashSha1(string conteudo)
        {
            using (SHA1Managed sha = new SHA1Managed())
            {

                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(conteudo));

                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();

            }
        }


        /// <summary>
        /// Converte uma string em sua representação hexadecimal SHA1
        /// </summary>
        public static string ObterHexSha1DeString(string s)
        {
            // Output is in lowercase hex, whereas the method above produces uppercase. The same
            // input gives strings that differ only in case.
            var input = Encoding.UTF8.GetBytes(s);

            var sha1 = System.Security.Cryptography.SHA1.Create();
            var hash = sha1.ComputeHash(input);

            return ObterHexDeByteArray(hash);
        }

        /// <summary>
        /// Converte um array de bytes em sua representação hexadecimal
        /// em uma string
        /// </summary>
        public static string ObterHexDeByteArray(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                var hex = b.ToString("x2");
                sb.Append(hex);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converte uma string em sua representação em hexadecimal
        /// </summary>
        public static string ObterHexDeString(string s)
        {
            var result = "";

            foreach (var c in s)
            {
                int tmp = c;
                // Each UTF-16 code unit is printed as at least two hex digits, with no fixed
                // width. 'A' gives "41", but 'ç' (231) gives "e7" and 'Ā' (256) gives "100". Mixed
                // text therefore cannot be split back reliably.
                result += String.Format("{0:x2}", System.Convert.ToUInt32(tmp.ToString()));
            }

            return result;
        }

        //Converte Base64
        public static string Base64ToString(string base64)
        {
            Byte[] btBase64;
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();

            btBase64 = System.Convert.FromBase64String(base64);
            // ASCII decoding turns every byte above 127 into '?'. Use Base64Decode for UTF-8
            // content.
            base64 = enc.GetString(btBase64);
            return base64;
        }

        /// <summary>
        /// Converter uma String para Base64
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Converter uma Base64 para String
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

    }
}
