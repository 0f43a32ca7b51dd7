// Inicia os substitutos da API do ERP e da SEFAZ em 127.0.0.1 (veja o README).
// Uso: mono SyveRel.Stubs.exe [pasta de trabalho] [porta do ERP] [porta da SEFAZ]
using System;
using System.Threading;

namespace SyveRel.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var pasta = args.Length > 0 ? args[0] : "trabalho";
            var portaErp = args.Length > 1 ? int.Parse(args[1]) : 5080;
            var portaSefaz = args.Length > 2 ? int.Parse(args[2]) : 5090;

            var sefaz = new ServidorSefaz(portaSefaz);
            sefaz.Iniciar();
            var erp = new ServidorErp(pasta, portaErp, portaSefaz);
            erp.Iniciar();

            Console.WriteLine("API do ERP: http://127.0.0.1:" + portaErp + "/api/ (pedidos em " + erp.PastaPendentes + ")");
            Console.WriteLine("SEFAZ: http://127.0.0.1:" + portaSefaz + "/sefaz/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
