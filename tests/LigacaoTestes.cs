/*
 * Checks how the support tool connects to a store server. Subir starts a node script on a free
 * loopback port and waits for it to print its certificate's SHA-256 and a readiness line, so later
 * code can rely on endereco and sha. The first test checks ServidorDaLoja's parsing rules without
 * any server. The second opens LigacaoDoChamado against the live script and then against a dead
 * one. The third runs the built support program and reads the files it leaves in pasta, which the
 * script also reads from and writes into.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Norlatia.Suporte;
using Xunit;

namespace Norlatia.Testes
{
    // A ligação do suporte com o servidor da loja (stubs/servidor-loja, HTTPS em 127.0.0.1).
    public class LigacaoTestes : IDisposable
    {
        readonly string pasta = Programas.Temporaria();
        Process servidor;
        string endereco, sha;

        static int PortaLivre()
        {
            // Port 0 makes the system pick an unused port, and the listener is stopped at once so
            // the script can bind the number returned.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        void Subir()
        {
            int porta = PortaLivre();
            var psi = new ProcessStartInfo("node", "\"" + Path.Combine(Programas.Raiz, "stubs", "servidor-loja", "servidor-loja.js") + "\" " + porta + " \"" + pasta + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
            servidor = Process.Start(psi);
            // Reads stdout until the readiness line or end of stream, so Subir returns only once
            // the script listens; a line "sha256 <hex>" leaves the hex after the 7-character
            // prefix in sha.
            for (string l; (l = servidor.StandardOutput.ReadLine()) != null && !l.StartsWith("ouvindo");)
                if (l.StartsWith("sha256 ")) sha = l.Substring(7);
            endereco = "127.0.0.1:" + porta;
        }

        public void Dispose()
        {
            // Null when Subir never ran, or when a test already killed the server and cleared the
            // field.
            if (servidor != null) { servidor.Kill(); servidor.Dispose(); }
        }

        [Fact]
        public void RegrasDoServidorEDoBilhete()
        {
            string s = new string('a', 64);
            Assert.Null(ServidorDaLoja.Criar(null, s));
            Assert.Equal("https://loja.local:8443", ServidorDaLoja.Criar("loja.local:8443", s).Base);
            foreach (string[] ruim in new[] { new[] { "loja.local:8443", null }, new[] { "loja.local", "AB" }, new[] { "https://loja.local", s },
                new[] { "loja.local:porta", s }, new[] { "-loja", s } })
                Assert.Throws<FalhaDoSuporte>(() => ServidorDaLoja.Criar(ruim[0], ruim[1]));
            // Sixteen characters of letters, digits, underscore and hyphen match, while fifteen,
            // 129 or a '!' are refused.
            Assert.Matches(ServidorDaLoja.BILHETE, "Ab_-" + new string('9', 12));
            foreach (string b in new[] { new string('a', 15), new string('a', 129), "abcdefghijklmnop!" })
                Assert.DoesNotMatch(ServidorDaLoja.BILHETE, b);
            Assert.DoesNotMatch(ServidorDaLoja.UUID, "7A3A951A-87FE-46C4-829E-FE1DD5872648");

            string f = Path.Combine(pasta, "servidor-da-loja.json");
            Assert.Null(ServidorDaLoja.DoArquivoLocal(f));
            File.WriteAllText(f, "{\"servidor\": \"127.0.0.1:8443\", \"sha256\": \"" + new string('A', 64) + "\"}");
            // Sixty-four upper-case A come back equal to 64 lower-case a, so the hash read from
            // the file is expected in lower case.
            Assert.Equal(s, ServidorDaLoja.DoArquivoLocal(f).Sha256);
            File.WriteAllText(f, "{\"servidor\": \"127.0.0.1:8443\", \"sha256\": \"AB\"}");
            Assert.Throws<FalhaDoSuporte>(() => ServidorDaLoja.DoArquivoLocal(f));
        }

        // O certificado que não confere, o bilhete que o servidor não deu e o servidor calado
        // deixam a ligação inativa, com o motivo.
        [Fact]
        public void LigacaoRecusadaFicaInativaComOMotivo()
        {
            Subir();
            File.WriteAllText(Path.Combine(pasta, "bilhetes.txt"), "bilhete-da-loja-0001\n");
            // Every attempt must fail within the 3000 timeout and leave the link inactive, so only
            // MotivoLocal tells the cases apart.
            Func<string, string, LigacaoDoChamado> abrir = (s, b) =>
            {
                var l = new LigacaoDoChamado(ServidorDaLoja.Criar(endereco, s), b, false);
                Assert.False(l.Abrir("pdv", "CAIXA", "nota", "CAIXA-01", 3000));
                Assert.False(l.Ativa);
                return l;
            };
            // A hash of 64 zeros cannot match the script's certificate; the next case has the
            // right hash but a ticket absent from bilhetes.txt.
            Assert.Equal("certificado_recusado", abrir(new string('0', 64), "bilhete-da-loja-0001").MotivoLocal);
            Assert.Equal("servidor_recusou_403", abrir(sha, "bilhete-nao-dado-0002").MotivoLocal);
            // Killed only after the two cases that need a live server; clearing servidor keeps
            // Dispose from killing it again.
            servidor.Kill();
            servidor.WaitForExit();
            servidor.Dispose();
            servidor = null;
            LigacaoDoChamado r = abrir(sha, "bilhete-da-loja-0001");
            Assert.Equal("sem_resposta", r.MotivoLocal);
            Assert.True(r.Tentativas > 1);
        }

        // /abertura: o chamado abre no servidor da loja, a faixa mostra o técnico e o número
        // da central, CODE_READY, ACCEPTED e ENDED chegam com o ID do RustDesk, o registro diz "servidor".
        [Fact]
        public async System.Threading.Tasks.Task SessaoPeloServidorDaLoja()
        {
            Subir();
            string raiz = Path.Combine(pasta, "raiz");
            Directory.CreateDirectory(raiz);
            File.WriteAllText(Path.Combine(pasta, "bilhetes.txt"), "bilhete-da-loja-0001\n");
            File.WriteAllText(Path.Combine(pasta, "central.json"), "{\"numero_hub\": \"H-42\", \"tecnico\": \"Ana Souza\"}");
            var rodando = System.Threading.Tasks.Task.Run(() => Programas.Rodar(Path.Combine(Programas.Build, "Suporte", "NORLATIA-Suporte.exe"),
                "/chamar /automatico /semassinatura /simular:\"" + raiz + "\" /componente:\"" + Path.Combine(Programas.Build, "kit", "suporte-remoto")
                + "\" /servidor:" + endereco + " /servidor-sha256:" + sha + " /abertura:bilhete-da-loja-0001", null));
            // Polls every 500 ms up to 120 times, about a minute, and writes the technician's
            // commands only once the program is waiting.
            for (int i = 0; i < 120 && !File.Exists(Path.Combine(raiz, "espera.txt")); i++) Thread.Sleep(500);
            File.WriteAllText(Path.Combine(raiz, "rustdesk-comandos.txt"), "pedido\naceitar\nesperar 3\nfechar bye\n");
            Assert.Equal(0, (await rodando).Codigo);

            Assert.Contains("Ana Souza · chamado nº H-42", File.ReadAllText(Path.Combine(raiz, "faixa.txt")));
            string chamado = File.ReadAllText(Directory.GetFiles(Path.Combine(pasta, "chamados"))[0]);
            // The first single-quoted value in the config file is taken as the session ID.
            string id = File.ReadAllText(Path.Combine(raiz, "Usuario", "Roaming", "RustDesk", "config", "RustDesk.toml")).Split('\'')[1];
            // Each [^}]* keeps the ID inside the same JSON object as its event, and the pattern
            // forces the order CODE_READY, ACCEPTED, ENDED.
            Assert.Matches("CODE_READY[^}]*" + id + "[^}]*}[^}]*ACCEPTED[^}]*" + id + "[^}]*}[^}]*ENDED[^}]*" + id, chamado);
            string registro = File.ReadAllText(Directory.GetFiles(Path.Combine(raiz, "Usuario", "Local", "Norlatia", "suporte", "registro"))[0]);
            Assert.Matches("\"evento\":\"fim\".*\"modo\":\"servidor\".*\"chamado_servidor\":\"LJ-0001\",\"chamado_hub\":\"H-42\"", registro);
        }
    }
}
