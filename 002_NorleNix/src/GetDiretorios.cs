/*
 * Returns the Resp, Req and Log folders under the application's base directory, creating each
 * folder before returning its path so callers can write files there right away.
 */
using System;
using System.IO;

namespace NorleNix
{
    public class GetDiretorios
    {

        public static string getLocal()
        {
            return AppDomain.CurrentDomain.BaseDirectory.ToString();
        }

        public static string getResp()
        {
            string resp = GetDiretorios.getLocal() + @"Resp";
            // File.Exists is false for a folder, so CreateDirectory runs on each call; it leaves
            // an existing folder untouched.
            if (!File.Exists(resp))
            {
                Directory.CreateDirectory(resp);
            }
            return resp;
        }

        public static string getReq()
        {
            string req = GetDiretorios.getLocal() + @"Req";
            if (!File.Exists(req))
            {
                Directory.CreateDirectory(req);
            }
            return req;
        }

        public static string getLogs()
        {
            string logs = GetDiretorios.getLocal() + @"Log";
            if (!File.Exists(logs))
            {
                Directory.CreateDirectory(logs);
            }
            return logs;
        }


    }
}
