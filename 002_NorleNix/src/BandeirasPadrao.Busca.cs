/*
 * Looks up a default card brand by its integer code in the list returned by RetornarLista.
 */
namespace NorleNix
{
    public partial class BandeirasPadrao
    {
        public partial class BandeiraPadrao
        {
            /// retorna a bandeira do tef
            public static BandeiraPadraoConst RetornarBandeiraPadrao(int _codigo)
            {
                return RetornarLista().Find(p => p.CodigoInt == _codigo);

            }
        }
    }
}
