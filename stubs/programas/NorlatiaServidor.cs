// Stand-in for NorlatiaServidor.exe, the store server's Windows service program (servico\ in the
// product's package). Only the console mode the installer starts in simulation:
// `--console --setup <config/store-node.json>` serves on 127.0.0.1 at the config's
// listen.adminPort and listen.pairingPort until its standard input closes. On the pairing port a
// program asks to be paired (POST /pareamento) and then asks how its request stands
// (GET /pareamento/<id>?segredo=...). Requests are files <data>\dados\pareamento\<id>.json,
// which the command line (cli.js pareamentos / aprovar) lists and approves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class NorlatiaServidor {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static string pedidos;
    static int portaPareamento;

    static int Main(string[] args) {
        int i = Array.IndexOf(args, "--setup");
        if (Array.IndexOf(args, "--console") < 0 || i < 0 || i + 1 >= args.Length) {
            Console.Error.WriteLine("uso: NorlatiaServidor.exe --console --setup <config\\store-node.json>");
            return 2;
        }
        string config = Path.GetFullPath(args[i + 1]);
        Dictionary<string, object> listen = (Dictionary<string, object>)((Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(config)))["listen"];
        // The data folder is the one above config\.
        pedidos = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(config)), "dados", "pareamento");
        portaPareamento = (int)listen["pairingPort"];
        HttpListener h = new HttpListener();
        h.Prefixes.Add("http://127.0.0.1:" + listen["adminPort"] + "/");
        h.Prefixes.Add("http://127.0.0.1:" + portaPareamento + "/");
        h.Start();
        Console.WriteLine("servidor da loja (console) em 127.0.0.1: administração " + listen["adminPort"] + ", pareamento " + portaPareamento);
        new Thread(delegate () {
            while (true) {
                HttpListenerContext c = h.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Atender(c); });
            }
        }) { IsBackground = true }.Start();
        // Serves until the standard input closes; the process ends with the listening thread.
        Console.In.ReadToEnd();
        return 0;
    }

    static void Atender(HttpListenerContext c) {
        int codigo = 404;
        object resposta = new Dictionary<string, object> { { "erro", "não encontrado" } };
        try {
            string[] partes = c.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (c.Request.Url.Port == portaPareamento && partes[0] == "pareamento") {
                if (c.Request.HttpMethod == "POST" && partes.Length == 1) {
                    Dictionary<string, object> pedido;
                    using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) pedido = (Dictionary<string, object>)json.DeserializeObject(r.ReadToEnd());
                    byte[] n = new byte[4];
                    using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(n);
                    Dictionary<string, object> novo = new Dictionary<string, object> {
                        { "id", "par-" + Guid.NewGuid().ToString("D") }, { "codigo", (BitConverter.ToUInt32(n, 0) % 1000000).ToString("000000") },
                        { "segredo", Guid.NewGuid().ToString("N") }, { "tipo", pedido["tipo"] }, { "computador", pedido["computador"] },
                        { "estado", "pendente" }, { "expira", DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ") } };
                    Directory.CreateDirectory(pedidos);
                    string arquivo = Path.Combine(pedidos, (string)novo["id"] + ".json");
                    File.WriteAllText(arquivo + ".novo", json.Serialize(novo));
                    File.Move(arquivo + ".novo", arquivo);
                    codigo = 200; resposta = novo;
                } else if (c.Request.HttpMethod == "GET" && partes.Length == 2 && partes[1].StartsWith("par-") && File.Exists(Path.Combine(pedidos, partes[1] + ".json"))) {
                    // Only the program that asked (it holds the secret) learns the answer and,
                    // once approved, its credentials.
                    Dictionary<string, object> p = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(pedidos, partes[1] + ".json")));
                    if ((string)p["segredo"] == c.Request.QueryString["segredo"]) {
                        if ((string)p["estado"] == "pendente" && DateTime.Parse((string)p["expira"]).ToUniversalTime() < DateTime.UtcNow) p["estado"] = "expirado";
                        p.Remove("segredo");
                        codigo = 200; resposta = p;
                    }
                }
            } else if (c.Request.Url.Port != portaPareamento && partes[0] == "") {
                codigo = 200; resposta = new Dictionary<string, object> { { "servidor", "no ar" } };
            }
        } catch (Exception e) { codigo = 400; resposta = new Dictionary<string, object> { { "erro", e.Message } }; }
        byte[] b = Encoding.UTF8.GetBytes(json.Serialize(resposta));
        c.Response.StatusCode = codigo; c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }
}
