/*
 * Runs the built support program on a simulation root and drives both sides through files: one for
 * the technician's side and one for the shop's clicks. The program's JSON-lines log is then read
 * back as events. Componente prepares a component folder with chosen session times, and Abrir
 * starts the program in the background. Esperar and Ate then poll, with a one-minute cap, until an
 * event or a file appears. All runs in a test share one root, so event counts and ticket numbers
 * add up across runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace Norlatia.Testes
{
    /// <summary>
    /// A support session through Atendimento, the built tool started as the README says
    /// (/chamar /automatico /simular /semassinatura) with the package's component folder and its
    /// RustDesk stand-in, which plays the technician from rustdesk-comandos.txt; the shop's clicks
    /// go in suporte-comandos.txt. What happened is read from the session log.
    /// </summary>
    public class SessaoTestes
    {
        static readonly string Exe = Path.Combine(Programas.Build, "Suporte", "NORLATIA-Suporte.exe");
        readonly string raiz = Programas.Temporaria();
        /// <summary>
        /// The config file is locked during a session; tests seed it with "do cliente\n" and expect
        /// that exact text back after every run.
        /// </summary>
        string Toml { get { return Path.Combine(raiz, "Usuario", "Roaming", "RustDesk", "config", "RustDesk2.toml"); } }

        // The package's suporte-remoto/ with other session times (limit, warning, wait in minutes).
        string Componente(int limite = 60, int aviso = 5, int espera = 10)
        {
            string de = Path.Combine(Programas.Build, "kit", "suporte-remoto"), para = Path.Combine(raiz, "componente");
            Directory.CreateDirectory(para);
            foreach (string f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(para, Path.GetFileName(f)), true);
            string json = Path.Combine(para, "suporte.json");
            // Rewrites suporte.json only on an exact match of this text; otherwise the copy keeps
            // the package's own times.
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"limite_sessao_min\": 60, \"aviso_antes_min\": 5, \"espera_aceite_min\": 10",
                "\"limite_sessao_min\": " + limite + ", \"aviso_antes_min\": " + aviso + ", \"espera_aceite_min\": " + espera));
            return para;
        }

        Task<Programas.Saida> Abrir(string componente, string opcoes = "")
        {
            // Clears shop commands left by an earlier run on the same root, so they do not reach
            // the new run.
            File.Delete(Path.Combine(raiz, "suporte-comandos.txt"));
            return Task.Run(() => Programas.Rodar(Exe, "/chamar /automatico /semassinatura /simular:\"" + raiz + "\" /componente:\"" + componente + "\" " + opcoes, null));
        }

        void RustDesk(string comandos) { File.WriteAllText(Path.Combine(raiz, "rustdesk-comandos.txt"), comandos); }
        void Loja(string comando) { File.AppendAllText(Path.Combine(raiz, "suporte-comandos.txt"), comando + "\n"); }

        List<Dictionary<string, object>> Eventos()
        {
            var l = new List<Dictionary<string, object>>();
            string pasta = Path.Combine(raiz, "Usuario", "Local", "Norlatia", "suporte", "registro");
            if (!Directory.Exists(pasta)) return l;
            foreach (string f in Directory.GetFiles(pasta))
                using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    foreach (string linha in r.ReadToEnd().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        try { l.Add(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(linha)); } catch (ArgumentException) { }
            return l;
        }

        static void Ate(Func<bool> condicao, string oQue)
        {
            var t = Stopwatch.StartNew();
            // Checks every 200 ms and fails the test, naming what was awaited, once 60 seconds
            // have passed.
            while (!condicao()) { Assert.True(t.Elapsed.TotalSeconds < 60, "esperando " + oQue); Thread.Sleep(200); }
        }

        // The n-th event of that name in the session log (counting every run on this root).
        Dictionary<string, object> Esperar(string evento, int n = 1)
        {
            Dictionary<string, object> e = null;
            // Skip(n - 1) picks the n-th match, so n = 2 waits until two events of that name
            // exist.
            Ate(() => (e = Eventos().Where(x => (string)x["evento"] == evento).Skip(n - 1).FirstOrDefault()) != null, evento + " " + n);
            return e;
        }

        string Texto(string nome) { string f = Path.Combine(raiz, nome); return File.Exists(f) ? File.ReadAllText(f) : ""; }

        [Fact]
        public async Task SessaoComPedidoAceiteEFim()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Toml));
            File.WriteAllText(Toml, "do cliente\n");
            var rodando = Abrir(Componente());
            var codigo = Esperar("codigo_gerado");
            Assert.Equal("0001", codigo["chamado"]);
            Assert.Matches("^[1-9][0-9]{8}$", (string)codigo["codigo"]);
            Assert.Contains("custom-rendezvous-server = '127.0.0.1'", File.ReadAllText(Toml));   // travado durante a sessão
            RustDesk("pedido 10.0.0.5:49712\n");
            Assert.Equal("10.0.0.5", Esperar("pedido_chegou")["endereco_tecnico"]);
            // The waiting text must show the technician's request before the accept is sent.
            Ate(() => Texto("espera.txt").StartsWith("O técnico pediu para entrar"), "o texto do pedido");
            RustDesk("aceitar\n");
            Esperar("aceite");
            Ate(() => Texto("faixa.txt").StartsWith("SUPORTE TORMENIA CONECTADO · Técnico YANDÉ · chamado nº 0001 · desde "), "a faixa");
            RustDesk("fechar tchau\n");
            var fim = Esperar("fim");
            Assert.Equal("tecnico_encerrou", fim["motivo_fim"]);
            Assert.Equal("tchau", fim["detalhe"]);
            Assert.Equal(0, (await rodando).Codigo);
            Assert.Equal("do cliente\n", File.ReadAllText(Toml));
        }

        [Fact]
        public async Task SessaoTerminaPorCadaCaminho()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Toml));
            File.WriteAllText(Toml, "do cliente\n");
            // Renewing at the warning: a new session, same ticket; then Encerrar on the next warning.
            var rodando = Abrir(Componente(5, 3), "/escala:30");
            RustDesk("pedido\naceitar\n");
            Esperar("aviso");
            Loja("renovar");
            Assert.Equal("renovada", Esperar("fim")["motivo_fim"]);
            RustDesk("pedido\naceitar\n");
            Esperar("aviso", 2);
            Loja("aviso-encerrar");
            Assert.Equal("loja_encerrou", Esperar("fim", 2)["motivo_fim"]);
            Assert.Equal(0, (await rodando).Codigo);
            var sessoes = Eventos().Where(e => (string)e["evento"] == "aceite").ToList();
            // The renewed session's renovacao_de names the first session's id.
            Assert.Equal(sessoes[0]["sessao"], sessoes[1]["renovacao_de"]);
            Assert.Equal("0001", sessoes[1]["chamado"]);

            // The last: the window closed (Esc, as its X) while the code is still being prepared.
            string[] motivos = { "limite", "sem_aceite", "cancelado", "rustdesk_fechado", "cancelado" };
            for (int i = 0; i < motivos.Length; i++)
            {
                // Run 0 gets a shorter limit and warning, run 1 a one-minute accept wait, and the
                // rest the package defaults.
                rodando = i == 0 ? Abrir(Componente(5, 1), "/escala:120") : i == 1 ? Abrir(Componente(espera: 1), "/escala:60") : Abrir(Componente());
                if (i == 0) RustDesk("pedido\naceitar\n");
                if (i == 3) RustDesk("sair\n");
                // Counts include every earlier run on this root, so the cancel waits for the
                // fourth generated code.
                if (i == 2) { Esperar("codigo_gerado", 4); Loja("cancelar"); }
                // Escape is pressed only once the config differs from the seed, that is once the
                // locks are in place.
                if (i == 4) { Ate(() => File.ReadAllText(Toml) != "do cliente\n", "as travas"); Programas.Xdotool("key Escape"); }
                // The first run produced two fim events, so run i ends with the (3 + i)-th.
                var fim = Esperar("fim", 3 + i);
                Assert.Equal(motivos[i], fim["motivo_fim"]);
                // The first run kept ticket 0001 for both sessions, so run i gets i + 2: i = 0
                // gives "0002", i = 4 gives "0006".
                Assert.Equal((i + 2).ToString("0000"), fim["chamado"]);
                Assert.Equal(0, (await rodando).Codigo);
                Assert.Equal("do cliente\n", File.ReadAllText(Toml));
            }
        }

        [Fact]
        public async Task RustDeskTrocadoOuJaAbertoNaoAbre()
        {
            string outro = Path.Combine(raiz, "outro.exe");
            // A copy of the support executable itself is a program whose hash cannot match the
            // expected one.
            File.Copy(Exe, outro);
            Assert.Equal(0, (await Abrir(Componente(), "/rustdesk:\"" + outro + "\"")).Codigo);
            Assert.Contains("SHA-256 não confere", (string)Esperar("conferencia_falhou")["problema"]);

            // Another RustDesk already running (a program of that name under the root).
            string rd = Path.Combine(raiz, "Program Files", "RustDesk", "rustdesk");
            Directory.CreateDirectory(Path.GetDirectoryName(rd));
            // A copy of sleep under the expected folder and name, running for 60 seconds, is the
            // process the second run must find already open.
            File.Copy("/bin/sleep", rd);
            using (Process p = Process.Start(rd, "60"))
            {
                Assert.Equal(0, (await Abrir(Componente())).Codigo);
                p.Kill();
            }
            // The second run logs only its pedido, and neither run leaves a data folder or a
            // config file behind.
            Assert.Equal(new[] { "pedido", "conferencia_falhou", "pedido" }, Eventos().Select(e => (string)e["evento"]).ToArray());
            Assert.False(Directory.Exists(Path.Combine(raiz, "Usuario", "Local", "Norlatia", "suporte", "rustdesk")));
            Assert.False(File.Exists(Toml));
        }
    }
}
