using System.Runtime.InteropServices;

namespace NorleNix
{
    /// <summary>
    /// Chamadas da biblioteca TEF: CliSiTef64I.dll num processo de 64 bits, CliSiTef32I.dll nos
    /// demais, pois a biblioteca carregada segue o processo e nao o sistema.
    /// </summary>
    public class Sitef
    {
        /// <summary>
        /// This is read once, so every call in the process goes to the same DLL as the
        /// ConfiguraIntSiTefInterativoEx call that came before it.
        /// </summary>
        private static readonly bool x64 = System.Environment.Is64BitProcess;

        public static int ConfiguraIntSiTefInterativoEx(string EnderecoIP, string IdLoja, string IdTerminal, string Reservado, string ParametrosAdicionais)
        {
            return x64 ? Sitef64.ConfiguraIntSiTefInterativoEx(EnderecoIP, IdLoja, IdTerminal, Reservado, ParametrosAdicionais)
                       : Sitef32.ConfiguraIntSiTefInterativoEx(EnderecoIP, IdLoja, IdTerminal, Reservado, ParametrosAdicionais);
        }

        public static int IniciaFuncaoSiTefInterativo(int Funcao, string Valor, string CupomFiscal, string DataFiscal, string HoraFiscal, string Operador, string ParamAdic)
        {
            return x64 ? Sitef64.IniciaFuncaoSiTefInterativo(Funcao, Valor, CupomFiscal, DataFiscal, HoraFiscal, Operador, ParamAdic)
                       : Sitef32.IniciaFuncaoSiTefInterativo(Funcao, Valor, CupomFiscal, DataFiscal, HoraFiscal, Operador, ParamAdic);
        }

        /// <summary>
        /// Buffer goes in and comes back filled, as [In, Out] on the imports shows. TamBuffer is
        /// passed through unchanged and is never compared with Buffer.Length here.
        /// </summary>
        public static int ContinuaFuncaoSiTefInterativo(out int Comando, out long TipoCampo, out short TamMinimo, out short TamMaximo, byte[] Buffer, int TamBuffer, int Continua)
        {
            return x64 ? Sitef64.ContinuaFuncaoSiTefInterativo(out Comando, out TipoCampo, out TamMinimo, out TamMaximo, Buffer, TamBuffer, Continua)
                       : Sitef32.ContinuaFuncaoSiTefInterativo(out Comando, out TipoCampo, out TamMinimo, out TamMaximo, Buffer, TamBuffer, Continua);
        }

        public static int FinalizaFuncaoSiTefInterativo(short Confirma, string CupomFiscal, string DataFiscal, string HoraFiscal, string ParamAdic)
        {
            return x64 ? Sitef64.FinalizaFuncaoSiTefInterativo(Confirma, CupomFiscal, DataFiscal, HoraFiscal, ParamAdic)
                       : Sitef32.FinalizaFuncaoSiTefInterativo(Confirma, CupomFiscal, DataFiscal, HoraFiscal, ParamAdic);
        }

        private static class Sitef32
        {
            /// <summary>
            /// DllImport loads the library on the first call to one of these methods. So only the
            /// DLL that matches the process needs to be present, and a missing one surfaces as
            /// DllNotFoundException on that first call.
            /// </summary>
            [DllImport("CliSiTef32I.dll")]
            public static extern int ConfiguraIntSiTefInterativoEx(string EnderecoIP, string IdLoja, string IdTerminal, string Reservado, string ParametrosAdicionais);
            [DllImport("CliSiTef32I.dll")]
            public static extern int IniciaFuncaoSiTefInterativo(int Funcao, string Valor, string CupomFiscal, string DataFiscal, string HoraFiscal, string Operador, string ParamAdic);
            [DllImport("CliSiTef32I.dll")]
            public static extern int ContinuaFuncaoSiTefInterativo(out int Comando, out long TipoCampo, out short TamMinimo, out short TamMaximo, [In, Out] byte[] Buffer, int TamBuffer, int Continua);
            [DllImport("CliSiTef32I.dll")]
            public static extern int FinalizaFuncaoSiTefInterativo(short Confirma, string CupomFiscal, string DataFiscal, string HoraFiscal, string ParamAdic);
        }

        private static class Sitef64
        {
            /// <summary>
            /// With no CharSet given, strings are marshalled as ANSI, so characters outside the
            /// system code page are replaced before they reach the library.
            /// </summary>
            [DllImport("CliSiTef64I.dll")]
            public static extern int ConfiguraIntSiTefInterativoEx(string EnderecoIP, string IdLoja, string IdTerminal, string Reservado, string ParametrosAdicionais);
            [DllImport("CliSiTef64I.dll")]
            public static extern int IniciaFuncaoSiTefInterativo(int Funcao, string Valor, string CupomFiscal, string DataFiscal, string HoraFiscal, string Operador, string ParamAdic);
            [DllImport("CliSiTef64I.dll")]
            public static extern int ContinuaFuncaoSiTefInterativo(out int Comando, out long TipoCampo, out short TamMinimo, out short TamMaximo, [In, Out] byte[] Buffer, int TamBuffer, int Continua);
            [DllImport("CliSiTef64I.dll")]
            public static extern int FinalizaFuncaoSiTefInterativo(short Confirma, string CupomFiscal, string DataFiscal, string HoraFiscal, string ParamAdic);
        }
    }
}
