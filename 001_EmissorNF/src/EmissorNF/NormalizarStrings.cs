using System.Globalization;
using System.Linq;
using System.Text;

namespace EmissorNF
{
    public class NormalizarStrings
    {
        /// <summary>
        /// Removes the accents and keeps everything else as it is, letter case included, so the
        /// tag names of an XML reply survive: "<xMotivo>Autorização</xMotivo>" gives
        /// "<xMotivo>Autorizacao</xMotivo>".
        /// </summary>
        public static string RemoverAcentos(string texto)
        {
            string decomposto = texto.Normalize(NormalizationForm.FormD);
            return new string(decomposto.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).Normalize(NormalizationForm.FormC);
        }
    }
}
