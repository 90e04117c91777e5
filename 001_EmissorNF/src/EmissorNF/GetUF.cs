namespace EmissorNF
{
    /// <summary>
    /// Maps a two-letter state abbreviation to its IBGE numeric code as a string.
    /// </summary>
    public class GetUF
    {
        /// <summary>
        /// Checks are independent ifs, not else-ifs; each abbreviation matches at most one line, so
        /// the result is the same.
        /// </summary>
        public static string codUFs(string SiglaUF)
        {
            //codigo da tabela ws do ibge
            string CodUF = "";
            // Comparison is exact and case-sensitive: "sp" or " SP" returns "".
            if (SiglaUF == "RO") CodUF = "11"; //Rondônia
            if (SiglaUF == "AC") CodUF = "12"; //Acre
            if (SiglaUF == "AM") CodUF = "13"; //Amazonas
            if (SiglaUF == "RR") CodUF = "14"; //Roraima
            if (SiglaUF == "PA") CodUF = "15"; //Pará           
            if (SiglaUF == "AP") CodUF = "16"; //Amapá
            if (SiglaUF == "TO") CodUF = "17"; //Tocantins           
            if (SiglaUF == "MA") CodUF = "21"; //Maranhão          
            if (SiglaUF == "PI") CodUF = "22"; //Piauí      
            if (SiglaUF == "CE") CodUF = "23"; //Ceará      
            if (SiglaUF == "RN") CodUF = "24"; //Rio Grande do Norte     
            if (SiglaUF == "PB") CodUF = "25"; //Paraíba     
            if (SiglaUF == "PE") CodUF = "26"; //Pernambuco            
            if (SiglaUF == "AL") CodUF = "27"; //Alagoas
            if (SiglaUF == "SE") CodUF = "28"; //Sergipe          
            if (SiglaUF == "BA") CodUF = "29"; //Bahia             
            if (SiglaUF == "MG") CodUF = "31"; //Minas Gerais             
            if (SiglaUF == "ES") CodUF = "32"; //Espírito Santo    
            if (SiglaUF == "RJ") CodUF = "33"; //Rio de Janeiro             
            if (SiglaUF == "SP") CodUF = "35"; //São Paulo            
            if (SiglaUF == "PR") CodUF = "41"; //Paraná             
            if (SiglaUF == "SC") CodUF = "42"; //Santa Catarina             
            if (SiglaUF == "RS") CodUF = "43"; //Rio Grande do Sul             
            if (SiglaUF == "MS") CodUF = "50"; //Mato Grosso do Sul          
            if (SiglaUF == "MT") CodUF = "51"; //Mato Grosso             
            if (SiglaUF == "GO") CodUF = "52"; //Goiás
            if (SiglaUF == "DF") CodUF = "53"; //Distrito Federal          
            // An unknown or null abbreviation returns "", which callers must treat as no code.
            return CodUF;

        }
    }
}
