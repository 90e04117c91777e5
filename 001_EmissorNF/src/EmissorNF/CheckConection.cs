/*
 * Reports whether the network answers by pinging up to two hosts, giving only "OK:" or "ERRO:".
 * The second host is tried only when the first reply is not a success. Any exception while pinging
 * gives "ERRO:".
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace EmissorNF
{
    public class CheckConection
    {
        public async static Task<string> CheckForInternetConnection()
        {
            // Each host comes from the settings when it is set there.
            LerXML XMLEMISSOR = new LerXML();
            string host = XMLEMISSOR.LeituraEmissorNF("HostCheckNET");
            string host2 = XMLEMISSOR.LeituraEmissorNF("HostCheckNET2");
            // An empty setting falls back to a fixed host.
            if (host == "") host = "google.com";
            if (host2 == "") host2 = "8.8.8.8";

            Ping p = new Ping();

            string Retorno;

            try
            {
                // Send blocks for up to 3000 ms per host, so when both hosts fail it takes about
                // six seconds to return.
                PingReply reply = p.Send(host, 3000);

                if (reply.Status == IPStatus.Success)
                {
                    Retorno = "OK:";
                }
                else
                {
                    PingReply reply2 = p.Send(host2, 3000);
                    if (reply2.Status == IPStatus.Success)
                    {
                        Retorno = "OK:";
                    }
                    else
                    {
                        Retorno = "ERRO:";
                    }                    
                }
            }
            catch (Exception)
            {
                Retorno = "ERRO:";
            }            
            finally
            {
                p.Dispose();
            }
            // All work above runs synchronously; the await only unwraps an already completed task.
            return await Task.FromResult(Retorno);
        }
    }
}
