// Stand-in for the NORLATIA PDV and NORLATIA Retaguarda programs of the product's package
// (programas\<name>-win32-x64\<name>.exe; built twice, the name says which one it is). Only the
// local pairing that the installer starts:
// `--norlatia-pareamento-local --norlatia-pareamento-porta=<n>` asks the store server on
// 127.0.0.1:<n> to pair this computer, prints NORLATIA_LOCAL_PEDIDO <id> <code>, waits for the
// approval and keeps the pairing in <data>\norlatia-computador, then prints
// NORLATIA_LOCAL_CONFIGURADO (or NORLATIA_LOCAL_JA_CONFIGURADO when it was already paired).
// <data> is %APPDATA%\<name>, or the folder NORLATIA_INSTALACAO_DADOS_TESTE names (simulation).
// A request not yet approved is kept and taken up again on the next run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class ProgramaNorlatia {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    static int Main(string[] args) {
        string nome = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        string porta = null;
        foreach (string a in args) if (a.StartsWith("--norlatia-pareamento-porta=")) porta = a.Substring(28);
        if (Array.IndexOf(args, "--norlatia-pareamento-local") < 0 || porta == null) {
            Console.Error.WriteLine(nome + " (substituto): só o pareamento local, --norlatia-pareamento-local --norlatia-pareamento-porta=<n>.");
            return 2;
        }
        string dados = Environment.GetEnvironmentVariable("NORLATIA_INSTALACAO_DADOS_TESTE");
        if (string.IsNullOrEmpty(dados)) dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), nome);
        string vinculo = Path.Combine(Path.Combine(dados, "norlatia-computador"), "pareamento.json");
        string pendente = Path.Combine(dados, "pedido-de-pareamento.json");
        if (File.Exists(vinculo)) { Console.WriteLine("NORLATIA_LOCAL_JA_CONFIGURADO"); return 0; }
        string url = "http://127.0.0.1:" + porta + "/pareamento";
        try {
            Dictionary<string, object> pedido = File.Exists(pendente) ? (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(pendente)) : null;
            Dictionary<string, object> estado = pedido != null ? Perguntar(url, pedido) : null;
            // No request kept, or the server no longer has it pending: a new request.
            if (estado == null || ((string)estado["estado"] != "pendente" && (string)estado["estado"] != "aprovado")) {
                using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
                    pedido = (Dictionary<string, object>)json.DeserializeObject(w.UploadString(url, json.Serialize(new Dictionary<string, object> {
                        { "tipo", nome.EndsWith("PDV") ? "pdv" : "retaguarda" }, { "computador", Environment.MachineName } })));
                Directory.CreateDirectory(dados);
                File.WriteAllText(pendente, json.Serialize(pedido));
                estado = pedido;
            }
            Console.WriteLine("NORLATIA_LOCAL_PEDIDO " + pedido["id"] + " " + pedido["codigo"]);
            // Asks again every half second until the request is approved or expires; a server
            // that is off for a while is asked again.
            while ((string)estado["estado"] == "pendente") {
                Thread.Sleep(500);
                try { estado = Perguntar(url, pedido) ?? estado; } catch (WebException) { }
                if (DateTime.Parse((string)pedido["expira"]).ToUniversalTime() < DateTime.UtcNow) estado["estado"] = "expirado";
            }
            if ((string)estado["estado"] != "aprovado") {
                File.Delete(pendente);
                Console.Error.WriteLine(nome + ": o pedido de pareamento " + pedido["id"] + " expirou sem aprovação.");
                return 1;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(vinculo));
            File.WriteAllText(vinculo, json.Serialize(new Dictionary<string, object> {
                { "servidor", "127.0.0.1" }, { "porta", int.Parse(porta) }, { "computadorId", estado["computadorId"] },
                { "nome", estado["nome"] }, { "token", estado["token"] } }));
            File.Delete(pendente);
            Console.WriteLine("NORLATIA_LOCAL_CONFIGURADO");
            return 0;
        } catch (Exception e) {
            Console.Error.WriteLine(nome + ": o servidor da loja em 127.0.0.1:" + porta + " não atendeu o pareamento (" + e.Message + ").");
            return 1;
        }
    }

    // How the server holds the request; null when it does not know it.
    static Dictionary<string, object> Perguntar(string url, Dictionary<string, object> pedido) {
        try {
            using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
                return (Dictionary<string, object>)json.DeserializeObject(w.DownloadString(url + "/" + pedido["id"] + "?segredo=" + pedido["segredo"]));
        } catch (WebException e) {
            if (e.Response is HttpWebResponse && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound) return null;
            throw;
        }
    }
}
