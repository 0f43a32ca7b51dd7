// Substituto da API web do ERP (não disponível aqui), só em 127.0.0.1. Atende todas as rotas de
// API_Endpoint: o login confere os cabeçalhos User e Pass (AES, como em APIComunication) com os
// usuários de dados/erp.json e entrega um token; as demais rotas exigem esse token. Os pedidos
// pendentes são arquivos .json que o usuário põe na pasta "pendentes" (um pedido por arquivo, com
// "Tipo" e os campos do modelo); cada retorno recebido fica em "retornos" e tira o pedido da fila.
// Os tokens entregues ficam em "tokens.txt" na mesma pasta e valem depois que o substituto reinicia.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyveRel.Stubs
{
    public class ServidorErp
    {
        readonly HttpListener listener = new HttpListener();
        readonly JObject dados;
        readonly string enderecoSefaz;
        readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

        readonly string arquivoTokens;

        public string PastaPendentes { get; }
        public string PastaRetornos { get; }

        /// <summary>
        /// Tipos de pedido de cada rota de pendentes, e a lista da resposta em que cada tipo entra
        /// </summary>
        static readonly (string rota, string tipo, string lista)[] Filas =
        {
            ("emissao", "emissao", "Emissoes"), ("emissao", "emissaoMDFe", "EmissoesMDFe"), ("emissao", "emissaoCTe", "EmissoesCTe"),
            ("evento", "evento", "Eventos"), ("evento", "eventoMDFe", "EventosMDFe"), ("evento", "eventoCTe", "EventosCTe"),
            ("inutilizacao", "inutilizacao", "Inutilizacoes"),
            ("consulta", "consulta", "Consultas"), ("consulta", "consultaMDFe", "ConsultasMDFe"), ("consulta", "consultaCTe", "ConsultasCTe"),
        };

        /// <summary>
        /// Com os dados de dados/erp.json, ao lado do executável, e a SEFAZ do substituto na porta portaSefaz
        /// </summary>
        public ServidorErp(string pastaTrabalho, int porta, int portaSefaz)
        {
            dados = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", "erp.json")));
            enderecoSefaz = "http://127.0.0.1:" + portaSefaz + "/sefaz/";
            PastaPendentes = Directory.CreateDirectory(Path.Combine(pastaTrabalho, "pendentes")).FullName;
            PastaRetornos = Directory.CreateDirectory(Path.Combine(pastaTrabalho, "retornos")).FullName;
            arquivoTokens = Path.Combine(pastaTrabalho, "tokens.txt");
            if (File.Exists(arquivoTokens))
                foreach (var linha in File.ReadAllLines(arquivoTokens).Select(l => l.Split('\t')).Where(l => l.Length == 2))
                    tokens[linha[0]] = linha[1];
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/api/");
        }

        public void Iniciar()
        {
            listener.Start();
            ServidorHttp.Atender(listener, Responder);
        }

        public void Parar() => listener.Close();

        (int, string) Responder(HttpListenerRequest req, string corpo)
        {
            var rota = req.Url.AbsolutePath.Substring("/api/".Length);
            if (rota == "auth/Login")
                return Login(req);

            if (req.Headers["Authorization-Token"] == null || !tokens.ContainsKey(req.Headers["Authorization-Token"]))
                return (401, JsonConvert.SerializeObject("Token de acesso inválido ou ausente"));

            var cnpj = req.QueryString["cnpj"];
            var empresa = (JObject)dados["Empresa"];
            var grupo = rota.Split('/')[0];
            if (rota.Contains("/Get") && cnpj != (string)empresa["CNPJ"])
                return (404, JsonConvert.SerializeObject("Empresa não cadastrada: " + cnpj));

            switch (rota)
            {
                case "configuracao/GetConfiguracao":
                    return (200, new JObject
                    {
                        ["ConfiguracaoNFe"] = Configuracao(false),
                        ["ConfiguracaoNFCe"] = Configuracao(true),
                        ["ConfiguracoesNFe"] = new JArray(Configuracao(false)),
                        ["ConfiguracoesNFCe"] = new JArray(Configuracao(true)),
                    }.ToString());
                case "emissao/GetEmissoesPendentes":
                case "evento/GetEventosPendentes":
                case "inutilizacao/GetInutilizacoesPendentes":
                case "consulta/GetConsultasPendentes":
                    return (200, Pendentes(grupo).ToString());
                case "emissao/SalvarRetornoEmissao":
                case "evento/SalvarRetornoEvento":
                case "inutilizacao/SalvarRetornoInutilizacao":
                case "consulta/SalvarRetornoConsulta":
                    return (200, SalvarRetorno(grupo, corpo));
            }
            return (404, JsonConvert.SerializeObject("Rota inexistente: " + rota));
        }

        (int, string) Login(HttpListenerRequest req)
        {
            string usuario, senha;
            try
            {
                usuario = Decifrar(req.Headers["User"]);
                senha = Decifrar(req.Headers["Pass"]);
            }
            catch (Exception)
            {
                return (401, "Credenciais ilegíveis");
            }
            var cadastro = dados["Usuarios"].FirstOrDefault(u => (string)u["Usuario"] == usuario && (string)u["Senha"] == senha);
            if (cadastro == null)
                return (401, "Usuário ou senha inválidos");

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = usuario;
            lock (arquivoTokens)
                File.AppendAllText(arquivoTokens, token + "\t" + usuario + Environment.NewLine);
            return (200, new JObject { ["Token"] = token, ["User"] = usuario, ["App"] = cadastro["App"] }.ToString());
        }

        /// <summary>
        /// AES-128-CBC, PKCS7, chave = IV = os 16 primeiros bytes do texto da chave, em Base64
        /// </summary>
        string Decifrar(string base64)
        {
            var chave = new byte[16];
            var texto = Encoding.UTF8.GetBytes((string)dados["ChaveAES"]);
            Array.Copy(texto, chave, Math.Min(16, texto.Length));
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = chave;
                aes.IV = chave;
                var cifrado = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cifrado, 0, cifrado.Length));
            }
        }

        JObject Configuracao(bool nfce, string modelo = "NFe")
        {
            var e = (JObject)dados["Empresa"];
            var versao = modelo == "MDFe" ? e["VersaoMDFe"] : modelo == "CTe" ? e["VersaoCTe"] : e["VersaoNFe"];
            var s = enderecoSefaz;
            return new JObject
            {
                ["Versao"] = versao,
                ["CodigoUF"] = e["CodigoUF"],
                ["NFCeToken"] = nfce ? e["NFCeToken"] : null,
                ["NFCeCodigoToken"] = nfce ? e["NFCeCodigoToken"] : null,
                ["CNPJEmissor"] = e["CNPJ"],
                ["AmbienteEmissao"] = e["AmbienteEmissao"],
                ["WsRecepcaoLote"] = s + "NFeAutorizacao4",
                ["WsRetornoRecepcaoLote"] = s + "NFeRetAutorizacao4",
                ["WsConsultaNFe"] = s + "NFeConsultaProtocolo4",
                ["WsStatusServico"] = s + "NFeStatusServico4",
                ["WsRecepcaoEvento"] = s + "NFeRecepcaoEvento4",
                ["WsInutilizacao"] = s + "NFeInutilizacao4",
                ["WsConsultaNFCe"] = s + "nfce/qrcode?",
                ["WsConsultaPublicaNFCe"] = s + "nfce/consulta",
                ["wsRecepcaoLoteMDFe"] = s + "MDFeRecepcao",
                ["wsRetornoRecepcaoLoteMDFe"] = s + "MDFeRetRecepcao",
                ["wsConsultaMDFe"] = s + "MDFeConsulta",
                ["wsStatusServicoMDFe"] = s + "MDFeStatusServico",
                ["wsRecepcaoEventoMDFe"] = s + "MDFeRecepcaoEvento",
                ["wsRecepcaoLoteCTe"] = s + "CTeRecepcaoSincV4",
                ["wsConsultaCTe"] = s + "CTeConsultaV4",
                ["wsStatusServicoCTe"] = s + "CTeStatusServicoV4",
                ["wsRecepcaoEventoCTe"] = s + "CTeRecepcaoEventoV4",
            };
        }

        /// <summary>
        /// Os pedidos da pasta de pendentes do grupo, com as configurações de cada modelo
        /// </summary>
        JObject Pendentes(string grupo)
        {
            var resposta = new JObject
            {
                ["ConfiguracoesNFe"] = new JArray(Configuracao(false)),
                ["ConfiguracoesNFCe"] = new JArray(Configuracao(true)),
            };
            if (grupo != "inutilizacao")
            {
                resposta["ConfiguracoesMDFe"] = new JArray(Configuracao(false, "MDFe"));
                resposta["ConfiguracoesCTe"] = new JArray(Configuracao(false, "CTe"));
            }
            var pendentes = LerPendentes();
            foreach (var fila in Filas.Where(f => f.rota == grupo))
                resposta[fila.lista] = new JArray(pendentes.Where(p => (string)p.pedido["Tipo"] == fila.tipo).Select(p => p.pedido));
            return resposta;
        }

        (string arquivo, JObject pedido)[] LerPendentes()
        {
            return Directory.GetFiles(PastaPendentes, "*.json").OrderBy(a => a).Select(arquivo =>
            {
                var pedido = JObject.Parse(File.ReadAllText(arquivo));
                if (pedido["IdDaldaren"] == null)
                    pedido["IdDaldaren"] = Path.GetFileNameWithoutExtension(arquivo);
                return (arquivo, pedido);
            }).ToArray();
        }

        /// <summary>
        /// Guarda o retorno postado ({"data": "json do retorno"}) e tira o pedido da fila
        /// </summary>
        string SalvarRetorno(string grupo, string corpo)
        {
            var retorno = JObject.Parse((string)JObject.Parse(corpo)["data"]);
            var id = (string)retorno["IdDaldaren"];
            File.WriteAllText(Path.Combine(PastaRetornos, grupo + "-" + id + ".json"), retorno.ToString());
            var tipos = Filas.Where(f => f.rota == grupo).Select(f => f.tipo).ToList();
            foreach (var (arquivo, pedido) in LerPendentes().Where(p => (string)p.pedido["IdDaldaren"] == id && tipos.Contains((string)p.pedido["Tipo"])))
                File.Delete(arquivo);
            return JsonConvert.SerializeObject("Retorno recebido: " + id);
        }
    }
}
