/*
 * Computes a modulo-11 check digit for a digit string, weighting its digits 2 through 9
 * cyclically, starting from the rightmost digit.
 */
using System;

namespace EmissorNF
{
    public class GeradorDVNF
    {
        public static int GerarDigitoVerificadorNFe(string chave)
        {
            int i, soma = 0, resto = -1, pd = -1, peso = 2;

            //do fundo para frente
            for (i = chave.Length - 1; i != -1; i--)
            {
                int dcto = Convert.ToInt32(chave[i].ToString());

                soma += dcto * peso;

                //variar o peso de 2 a 9
                if (peso < 9)
                    peso++;
                else
                    peso = 2;
            }

            //resto da divisao por 11
            resto = soma % 11;
            //digito verificador
            if (resto == 0 || resto == 1)
                pd = 0;
            else
                pd = 11 - resto;

            // Example: "12" gives 2×2 + 1×3 = 7, remainder 7, digit 11 - 7 = 4. Remainders 0 or 1
            // give 0, an empty string gives 0, and a non-digit character makes Convert.ToInt32
            // throw.
            return pd;
        }
    }
}
