// Parte comum dos substitutos (ERP e SEFAZ): atende cada pedido do HttpListener numa thread.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SyveRel.Stubs
{
    static class ServidorHttp
    {
        public static void Atender(HttpListener listener, Func<HttpListenerRequest, string, (int, string)> responder)
        {
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext contexto;
                    try { contexto = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Responder(contexto, responder));
                }
            }) { IsBackground = true }.Start();
        }

        static void Responder(HttpListenerContext contexto, Func<HttpListenerRequest, string, (int, string)> responder)
        {
            int status;
            string resposta;
            try
            {
                string corpo;
                using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                (status, resposta) = responder(contexto.Request, corpo);
            }
            catch (Exception ex)
            {
                (status, resposta) = (500, ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(resposta);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = resposta.StartsWith("<") ? "application/soap+xml; charset=utf-8" : "application/json; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }
    }
}
