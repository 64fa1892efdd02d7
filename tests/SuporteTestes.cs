/*
 * Exercises the support tool in two ways: it launches the built executable with command-line
 * switches and checks exit codes, files and screen pixels, and it calls the parsing and
 * bookkeeping classes directly. Each test gets its own temporary folder. The launched program is
 * pointed at that folder through /simular, /componente or /capturas, and suporte.json is written
 * there before it is read. Json builds one valid configuration, and the negative cases change it
 * by string replacement, so it must stay valid for the positive assertions. The log test passes
 * one event list through log reading, connection tracking and the session clock, in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Norlatia.Suporte;
using Xunit;

namespace Norlatia.Testes
{
    public class SuporteTestes
    {
        /// <summary>
        /// Resolved once under Programas.Build; every test that starts a process launches this
        /// file.
        /// </summary>
        static readonly string Exe = Path.Combine(Programas.Build, "Suporte", "NORLATIA-Suporte.exe");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with a fresh folder and
        /// no files carry over between tests.
        /// </summary>
        readonly string pasta = Programas.Temporaria();

        /// <summary>
        /// Embedded in Json as the server key, so that tests can swap it out by exact text
        /// replacement.
        /// </summary>
        const string CHAVE = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        /// <summary>
        /// sessao replaces the whole inside of the session object, so passing it drops both default
        /// fields. extra is spliced in before the final brace as more top-level members, so it must
        /// start with a comma.
        /// </summary>
        static string Json(string sessao = "\"limite_sessao_min\": 60, \"aviso_antes_min\": 5", string extra = "")
        {
            // The sha256 is 64 uppercase letters; ConfiguracaoRecusaArquivoRuim expects it back
            // lowercased.
            return "{\"versao\": \"1.0.0\", \"servidor\": {\"host\": \"suporte.exemplo.invalid\", \"chave\": \"" + CHAVE + "\"}, "
                + "\"sessao\": {" + sessao + "}, \"rustdesk\": {\"versao\": \"1.3\", \"arquivo\": \"rustdesk.exe\", \"sha256\": \""
                + new string('A', 64) + "\", \"assinante\": \"X\", \"assinante_impressao\": \"" + new string('a', 40) + "\"}" + extra + "}";
        }

        Configuracao Ler(string json)
        {
            // The file name never changes, so each call overwrites the configuration written by
            // the previous one.
            string f = Path.Combine(pasta, "suporte.json");
            File.WriteAllText(f, json);
            return Configuracao.Ler(f);
        }

        // /capturas: uma foto de cada janela.
        [Fact]
        public void CapturasGravamCadaJanela()
        {
            var s = Programas.Rodar(Exe, "/capturas:" + pasta, null);
            Assert.Equal(0, s.Codigo);
            // Only names starting with 0 and ending in .png are counted, so other files in the
            // folder don't change the expected 8.
            Assert.Equal(8, Directory.GetFiles(pasta, "0*.png").Length);
        }

        // /manutencao: o atalho sem servidor; "aviso-voltar" fecha sem chamar, e a escolha fica no registro.
        [Fact]
        public void AtalhoSemServidorVoltaERegistra()
        {
            File.WriteAllText(Path.Combine(pasta, "suporte.json"), Json());
            // Gives the automatic run its answer to the notice, aviso-voltar, so that no one has
            // to click.
            File.WriteAllText(Path.Combine(pasta, "suporte-comandos.txt"), "aviso-voltar\n");
            var s = Programas.Rodar(Exe, "/manutencao /automatico /simular:" + pasta + " /componente:" + pasta, null);
            Assert.Equal(0, s.Codigo);
            Assert.Contains("WhatsApp (00) 90000-0000", File.ReadAllText(Path.Combine(pasta, "aviso-atalho.txt")));
            // The simulated run keeps its user profile inside the test folder, so the registry
            // ends up under pasta/Usuario/Local; the first file found is read whole.
            string linha = File.ReadAllText(Directory.GetFiles(Path.Combine(pasta, "Usuario", "Local", "Norlatia", "suporte", "registro"))[0]);
            Assert.Contains("\"escolha\":\"voltou\"", linha);
            Assert.Contains("\"motivo_local\":\"sem_servidor_configurado\"", linha);
        }

        // /chamar: the frame of the field that has the focus is green, the others grey, as Tab moves it.
        [Fact]
        public async Task QuadroDoCampoSegueOFoco()
        {
            File.WriteAllText(Path.Combine(pasta, "suporte.json"), Json());
            // Runs on a pool thread because the process blocks until its window closes, while
            // xdotool drives that window meanwhile.
            var rodando = Task.Run(() => Programas.Rodar(Exe, "/chamar /simular:" + pasta + " /componente:" + pasta, null));
            // Quem has the focus when the form opens; two Tabs take it through Tipo to Motivo.
            string g = Programas.Xdotool("search --sync --onlyvisible --name \"Chamar suporte\" sleep 2 key Tab sleep 0.5 key Tab sleep 1 getwindowgeometry --shell");
            using (var foto = new Bitmap(700, 389))
            {
                // getwindowgeometry --shell prints X= and Y= lines. The capture starts at that
                // window origin, so the pixel coordinates below are relative to the window.
                using (Graphics tela = Graphics.FromImage(foto))
                    tela.CopyFromScreen(int.Parse(Regex.Match(g, @"X=(\d+)").Groups[1].Value), int.Parse(Regex.Match(g, @"Y=(\d+)").Groups[1].Value), 0, 0, foto.Size);
                Assert.Equal(Estilo.Borda.ToArgb(), foto.GetPixel(180, 213).ToArgb());    // the top of Quem's frame
                Assert.Equal(Estilo.Verde3.ToArgb(), foto.GetPixel(180, 281).ToArgb());   // and of Motivo's
            }
            // Escape closes the form; the await then waits for the process and expects exit code
            // 0.
            Programas.Xdotool("key Escape");
            Assert.Equal(0, (await rodando).Codigo);
        }

        [Fact]
        public void OpcoesSeguemSuasRegras()
        {
            // Switch names are matched ignoring case, a blank /quem becomes null, Origem and the
            // sha value are lowercased, and /simular is made an absolute path.
            Opcoes o = Opcoes.Ler(new[] { "/MANUTENCAO", "/quem:   ", "/Origem:PDV", "/simular:x", "/escala:1.5", "/tipo:impressora", "/servidor-sha256:AB" });
            Assert.True(o.Manutencao);
            Assert.Null(o.Quem);
            Assert.Equal("pdv", o.Origem);
            Assert.Equal(1.5, o.Escala);
            Assert.Equal(Path.GetFullPath("x"), o.Simular);
            Assert.Equal("ab", o.ServidorSha);
            // An empty value after the colon stays an empty string, unlike the blank /quem above,
            // which becomes null.
            Assert.Equal("", Opcoes.Ler(new[] { "/loja:" }).Loja);
            // Each array is parsed on its own. /escala:1,5 fails because only a dot is accepted,
            // 0.5 is refused while 1.5 passes, and /automatico and /semassinatura are refused when
            // given alone.
            foreach (string[] ruim in new[] {
                new[] { "/qualquer" }, new[] { "/manutencao:x" }, new[] { "/origem:caixa" }, new[] { "/simular:x", "/tipo:NADA" },
                new[] { "/simular:x", "/escala:1,5" }, new[] { "/simular:x", "/escala:0.5" }, new[] { "/automatico" }, new[] { "/semassinatura" } })
                Assert.Throws<FalhaDoSuporte>(() => Opcoes.Ler(ruim));
        }

        [Fact]
        public void ConfiguracaoRecusaArquivoRuim()
        {
            // A missing file surfaces as FalhaDoSuporte like every other bad input.
            Assert.Throws<FalhaDoSuporte>(() => Configuracao.Ler(Path.Combine(pasta, "nao-existe.json")));
            // Rejected: text that isn't JSON, an empty object, a short key, a rustdesk file inside
            // a subfolder, a limit equal to the warning, a fractional limit, a wait of 61, a
            // contato given as a plain string, and an arquivos entry with a path.
            foreach (string ruim in new[] {
                "não é json", "{}", Json().Replace(CHAVE, "curta="), Json().Replace("rustdesk.exe", "sub/rustdesk.exe"),
                Json("\"limite_sessao_min\": 5, \"aviso_antes_min\": 5"), Json("\"limite_sessao_min\": 60.5"),
                Json("\"espera_aceite_min\": 61"), Json(extra: ", \"contato\": \"x\""), Json(extra: ", \"arquivos\": {\"a/b.dll\": \"" + new string('a', 64) + "\"}") })
                Assert.Throws<FalhaDoSuporte>(() => Ler(ruim));
            Configuracao c = Ler(Json());
            Assert.Equal(new string('a', 64), c.RustDeskSha256);
            Assert.Equal(Configuracao.CONTATO_PADRAO, c.Contato);
            // A contato whose texto is only spaces and a tab gives a null Contato, whereas leaving
            // contato out gives CONTATO_PADRAO.
            Assert.Null(Ler(Json(extra: ", \"contato\": {\"texto\": \" \\t \"}")).Contato);
        }

        [Fact]
        public void LogDoRustDeskViraPedidoAceiteEFim()
        {
            // An unrecognised line gives null instead of throwing.
            Assert.Null(LeitorDoLog.Interpretar("lixo"));
            EventoDoLog a = LeitorDoLog.Interpretar("[2024-05-01 10:00:00.123456789 -03:00] INFO [src/server.rs:1] #7 Connection opened from 10.0.0.5:49712.");
            Assert.Equal(TipoDoEvento.Pedido, a.Tipo);
            Assert.Equal(7, a.Conexao);
            // Ticks are 100 ns, so .123456789 s keeps seven digits, 1234567, and the last two
            // digits are dropped.
            Assert.Equal(1234567, a.Quando.Ticks % 10000000);

            string log = Path.Combine(pasta, "r.log");
            // Events earlier than this moment, 10:00:00 at -03:00, are skipped.
            var ac = new AcompanhadorDoLog(log, new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.FromHours(-3)));
            // The last line has no newline yet, so Ler must hold it back until it is complete.
            File.WriteAllText(log, "[2024-05-01 09:59:59 -03:00] INFO [x] #1 Connection opened from 1.2.3.4:5\n"
                + "[2024-05-01 10:00:01 -03:00] INFO [x] #2 Connection opened from [2001:db8::1]:5\n[2024-05-01 10:00:02 -03:00] INFO [x] peer info supp");
            List<EventoDoLog> ev = ac.Ler();
            Assert.Single(ev);                  // antes de "desde" não conta; a linha pela metade espera
            // Appending completes the split line as "peer info supported_encoding", which becomes
            // the Aceite, and adds the close of connection #2.
            File.AppendAllText(log, "orted_encoding {}\n[2024-05-01 10:00:03 -03:00] INFO [x] #2 Connection closed: bye\n");
            ev.AddRange(ac.Ler());
            Assert.Equal(new[] { TipoDoEvento.Pedido, TipoDoEvento.Aceite, TipoDoEvento.Fechada }, ev.Select(e => e.Tipo).ToArray());
            // After the file is rewritten with a single line, the next Ler returns just that line
            // and Trocas reaches 1.
            File.WriteAllText(log, "[2024-05-01 10:00:09 -03:00] INFO [x] #3 Connection opened from 9.9.9.9:1\n");
            Assert.Single(ac.Ler());
            Assert.Equal(1, ac.Trocas);

            var cx = new ConexoesDoRustDesk();
            Assert.Equal(Mudanca.PedidoChegou, cx.Aplicar(ev[0]));
            // The brackets and the port are stripped from the IPv6 address.
            Assert.Equal("2001:db8::1", cx.EnderecoDoTecnico);
            // On a fresh tracker, a close with no prior acceptance counts as the request dropping;
            // after Aceita, the same close gives Terminou.
            Assert.Equal(Mudanca.PedidoCaiu, new ConexoesDoRustDesk().Aplicar(ev[2]));
            Assert.Equal(Mudanca.Aceita, cx.Aplicar(ev[1]));
            Assert.Equal(Mudanca.Terminou, cx.Aplicar(ev[2]));
            Assert.Equal("bye", cx.MotivoDoFim);

            DateTime t0 = new DateTime(2024, 5, 1, 10, 0, 0);
            // Accepted at minute 9 with a limit of 60, the session ends at minute 69, and the
            // warning falls 5 minutes earlier, at 64; each action is reported only on the first
            // Tick that reaches it.
            var r = new RelogioDaSessao(t0, 60, 5, 10);
            Assert.Equal(AcaoDoRelogio.Nada, r.Tick(t0.AddMinutes(9)));
            r.Aceitou(t0.AddMinutes(9));
            Assert.Equal(AcaoDoRelogio.Avisar, r.Tick(t0.AddMinutes(64)));
            Assert.Equal(AcaoDoRelogio.Nada, r.Tick(t0.AddMinutes(65)));
            // At 67.5 minutes, 1.5 minutes remain, which is reported as 2.
            Assert.Equal(2, r.RestamMin(t0.AddMinutes(67.5)));
            Assert.Equal(AcaoDoRelogio.EncerrarPorLimite, r.Tick(t0.AddMinutes(69)));
            Assert.Equal(AcaoDoRelogio.Nada, r.Tick(t0.AddMinutes(70)));
            // If nothing is accepted, the Tick at minute 10 ends the session for lack of
            // acceptance.
            Assert.Equal(AcaoDoRelogio.EncerrarSemAceite, new RelogioDaSessao(t0, 60, 5, 10).Tick(t0.AddMinutes(10)));
        }

        [Fact]
        public void TravasGuardamORustDesk2EVoltam()
        {
            Configuracao c = Ler(Json());
            // A template without {HOST} is refused.
            Assert.Throws<FalhaDoSuporte>(() => Travas.Montar("key = '{CHAVE}'", c));
            string conteudo = Travas.Montar("host = '{HOST}'\r\nkey = '{CHAVE}'\r\n", c);
            // Placeholders are filled and CRLF line ends become LF.
            Assert.Equal("host = 'suporte.exemplo.invalid'\nkey = '" + CHAVE + "'\n", conteudo);
            string cfg = Path.Combine(pasta, "config"), toml = Path.Combine(cfg, Travas.NOME);
            Assert.Null(Travas.Gravar(cfg, conteudo, DateTime.Now).Copia);   // não existia: nada a guardar
            Assert.Null(Travas.Gravar(cfg, conteudo, DateTime.Now).Copia);   // igual: nada a guardar
            File.WriteAllText(toml, "do cliente\n");
            // The file now differs from the content being written, so Gravar keeps a copy of the
            // client's version in g.
            GravacaoDasTravas g = Travas.Gravar(cfg, conteudo, DateTime.Now);
            Assert.Equal(conteudo, File.ReadAllText(toml));
            // A second, different write produces another copy, so g still points at the client's
            // original.
            Assert.NotEqual(g.Copia, Travas.Gravar(cfg, conteudo.Replace("host", "h"), DateTime.Now).Copia);
            Travas.Restaurar(g);
            Assert.Equal("do cliente\n", File.ReadAllText(toml));
        }

        [Fact]
        public void RegistroDeSessoesEscolhePastaENumeraChamados()
        {
            string protegida = Path.Combine(pasta, "protegida"), usuario = Path.Combine(pasta, "usuario");
            // The protected folder doesn't exist yet, so the user folder is chosen.
            RegistroDeSessoes r = RegistroDeSessoes.Escolher(protegida, usuario);
            Assert.Equal(usuario, r.Pasta);                          // sem a pasta do instalador: a do usuário
            Assert.Equal(1, r.ProximoChamado());
            r.Acrescentar(new DateTime(2024, 5, 1), new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("chamado", "0041") });
            r.Acrescentar(new DateTime(2024, 6, 1), new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("chamado", "0007") });
            // A new instance reads both monthly files and returns the highest number plus one, 41
            // + 1 = 42, not the latest number, 0007, plus one.
            Assert.Equal(42, RegistroDeSessoes.Escolher(protegida, usuario).ProximoChamado());
            // Each entry goes to the file for its month as one JSON line ending in CRLF, with
            // protegido appended.
            Assert.Equal("{\"chamado\":\"0041\",\"protegido\":false}\r\n", File.ReadAllText(Path.Combine(usuario, "sessoes-2024-05.jsonl")));
            Directory.CreateDirectory(protegida);
            Assert.True(RegistroDeSessoes.Escolher(protegida, usuario).Protegido);
            // Whitespace is trimmed and collapsed to single spaces, the zero-width space is
            // dropped, and the text is cut to the given length.
            Assert.Equal("a b", RegistroDeSessoes.Limpo(" a\r\n\u200B b\t", 80));
            Assert.Equal("abc", RegistroDeSessoes.Limpo("abcdef", 3));
        }
    }
}
