/*
 * Runs the built installer, updater and uninstaller under Mono on simulation roots. Each run gets
 * a JSON answers file and stdin lines, and each test checks the printed result and the files left
 * behind. One full install is made lazily in Base. Tests that change a store work on a Copia of
 * it, so they neither disturb each other nor repeat the install. Zerada turns such a copy into a
 * reset store, and the path helpers mirror where the installer puts programs, data and
 * configuration under a root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Norlatia.Testes
{
    /// <summary>
    /// The installer's silent operations (Silencioso and Motor) through the built installer, with
    /// its package, started as the README says, each on a simulation root of its own.
    /// </summary>
    public class SilenciosoTestes
    {
        /// <summary>
        /// Working folder for every child run, and the folder Iniciar starts the store server and
        /// PDV in.
        /// </summary>
        static readonly string Sistema = Path.Combine(Programas.Raiz, "stubs", "sistema");
        static readonly string Instalador = Path.Combine(Programas.Build, "Instalador", "NORLATIA-Instalador.exe");
        const string Loja = "\"nomeDaLoja\": \"Mercadinho Teste\", \"ipDoServidor\": \"192.168.0.10\", \"donoNome\": \"Maria Teste\", \"donoAcesso\": \"maria\", "
            + "\"cnpjs\": [{ \"cnpj\": \"11222333000181\", \"nomeFantasia\": \"Mercadinho\", \"logradouro\": \"Rua Um\", \"numero\": \"1\", \"bairro\": \"Centro\", \"cidade\": \"Manaus\", \"uf\": \"AM\", \"cep\": \"69000000\" }]";
        const string Pdv = "NORLATIA PDV-win32-x64";

        // One store installed "completo" (licence cloud given), copied by the tests that need one.
        static readonly Lazy<Tuple<string, string>> Base = new Lazy<Tuple<string, string>>(() =>
        {
            string r = Programas.Temporaria();
            // The stdin lines answer the installer's prompts in order.
            return Tuple.Create(r, Rodar(r, "\"modelo\": \"completo\", " + Loja, "senha-do-dono-1\n1234\n", "/nuvem:http://127.0.0.1:9/").Texto);
        });

        static Programas.Saida Rodar(string raiz, string ordens, string senhas = "", string opcoes = "", string exe = null)
        {
            // Each run writes its answers into a fresh folder, wrapping the given members in
            // braces to make one JSON object.
            string arq = Path.Combine(Programas.Temporaria(), "ordens.json");
            File.WriteAllText(arq, "{ " + ordens + " }");
            return Programas.Rodar(exe ?? Instalador, "/simular:\"" + raiz + "\" /respostas:\"" + arq + "\" " + opcoes, Encoding.UTF8.GetBytes(senhas), Sistema);
        }

        /// <summary>
        /// The failure message carries stdout and stderr, so a failing run shows why.
        /// </summary>
        static string Ok(Programas.Saida s) { Assert.True(s.Codigo == 0 && s.Texto.Contains("RESULTADO: OK"), s.Texto + s.Erro); return s.Texto; }
        static string Dados(string r) { return Path.Combine(r, "ProgramData", "Norlatia", "servidor"); }
        static string Norlatia(string r) { return Path.Combine(r, "Program Files", "NORLATIA"); }
        static string Config(string r) { return Path.Combine(Dados(r), "config", "store-node.json"); }
        /// <summary>
        /// For "NORLATIA PDV-win32-x64" this gives programas/NORLATIA PDV-win32-x64/NORLATIA
        /// PDV.exe under Program Files/NORLATIA.
        /// </summary>
        static string Programa(string r, string pasta) { return Path.Combine(Norlatia(r), "programas", pasta, pasta.Replace("-win32-x64", "") + ".exe"); }
        static bool ServidorInstalado(string r) { return File.Exists(Path.Combine(Norlatia(r), "servidor-loja", "servico", "NorlatiaServidor.exe")); }

        static string Copia(string de)
        {
            string para = Programas.Temporaria();
            // Each path keeps its part after de, so de/a/b becomes para/a/b; folders are made
            // first, so every copied file has its target folder.
            foreach (string d in Directory.GetDirectories(de, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(para + d.Substring(de.Length));
            foreach (string f in Directory.GetFiles(de, "*", SearchOption.AllDirectories)) File.Copy(f, para + f.Substring(de.Length));
            return para;
        }

        // What the Retaguarda's "Zerar tudo" leaves: the store moved to antes-de-zerar-…, the zerar folder.
        static string Zerada()
        {
            string r = Copia(Base.Value.Item1), antes = Path.Combine(Dados(r), "antes-de-zerar-20260101-120000");
            Directory.CreateDirectory(antes);
            // The new antes folder already lies inside Dados and is skipped; only folders move,
            // and files at the top of Dados stay.
            foreach (string d in Directory.GetDirectories(Dados(r))) if (d != antes) Directory.Move(d, Path.Combine(antes, Path.GetFileName(d)));
            Directory.CreateDirectory(Path.Combine(Dados(r), "zerar"));
            return r;
        }

        [Fact]
        public void InstalarCompleto()
        {
            // Only reads the shared install, so no copy is needed.
            string r = Base.Value.Item1, s = Base.Value.Item2;
            Assert.Contains("RESULTADO: OK", s);
            Assert.True(File.Exists(Config(r)) && ServidorInstalado(r));
            Assert.Contains("\"suporte\"", File.ReadAllText(Path.Combine(Dados(r), "dados", "usuarios.json")));
            foreach (string p in new[] { Pdv, "NORLATIA Retaguarda-win32-x64" })
            {
                Assert.True(File.Exists(Programa(r, p)), p);
                Assert.True(Directory.Exists(Path.Combine(r, "ProgramData", "pareamento-teste", p, "norlatia-computador")), p);
            }
            Assert.Contains("PENDENTE", s);
            Assert.Contains("SEM_CONTRATO", s);
            Assert.True(File.Exists(Path.Combine(Norlatia(r), "GUIA-DE-INSTALACAO.md")));
            Assert.True(File.Exists(Path.Combine(Norlatia(r), "NORLATIA-Manutencao.bat")));
            // Exactly one installer log, because the base root saw a single run.
            Assert.Single(Directory.GetFiles(Path.Combine(r, "ProgramData", "Norlatia", "instalador"), "instalador-*.log"));
        }

        // The uninstaller that the install left, in the console, keeping the data: nothing else stays.
        [Fact]
        public void DesinstaladorQueFicouTiraOQueOInstaladorPos()
        {
            string r = Copia(Base.Value.Item1);
            var s = Programas.Rodar(Path.Combine(Norlatia(r), "Desinstalar NORLATIA Commerce.exe"), "/simular:\"" + r + "\" /semtela", null, Sistema);
            // Step 3 of 6 skipped and no "ficou:" line mean the data were kept and nothing else
            // remained.
            Assert.True(s.Texto.Contains("PASSO 3/6 Pulado") && s.Texto.Contains("FIM sucesso") && !s.Texto.Contains("ficou:"), s.Texto);
            Assert.False(Directory.Exists(Norlatia(r)) || Directory.Exists(Path.Combine(r, "Menu Iniciar")));
            Assert.Empty(Directory.GetFiles(Path.Combine(r, "Area de Trabalho")));
            Assert.True(File.Exists(Config(r)));
        }

        [Fact]
        public void InstalarServidorDepoisProgramas()
        {
            string r = Programas.Temporaria();
            // The second stdin line is empty here, unlike the full install.
            Ok(Rodar(r, "\"modelo\": \"servidor\", \"pdv\": false, " + Loja, "senha-do-dono-1\n\n"));
            Assert.True(ServidorInstalado(r) && File.Exists(Config(r)));
            Assert.False(File.Exists(Programa(r, Pdv)));
            // A second run on the same root with model caixa adds the PDV and its desktop shortcut
            // next to the server.
            Ok(Rodar(r, "\"modelo\": \"caixa\""));
            Assert.True(File.Exists(Programa(r, Pdv)) && File.Exists(Path.Combine(r, "Area de Trabalho", "NORLATIA PDV.lnk")));
        }

        [Fact]
        public void InstalarCaixaSemServidor()
        {
            string r = Programas.Temporaria();
            Ok(Rodar(r, "\"modelo\": \"caixa\""));
            Assert.True(File.Exists(Programa(r, Pdv)));
            Assert.False(ServidorInstalado(r) || File.Exists(Config(r)));
        }

        [Fact]
        public void ServicoNumaLojaConfiguradaSemServico()
        {
            string r = Copia(Base.Value.Item1);
            // Removing Program Files/NORLATIA leaves a configured store without its service, which
            // the servico operation must reinstall.
            Directory.Delete(Norlatia(r), true);
            Ok(Rodar(r, "\"operacao\": \"servico\""));
            Assert.True(ServidorInstalado(r));
        }

        [Fact]
        public void AtualizarComInstaladorEAtualizador()
        {
            string r = Copia(Base.Value.Item1);
            Assert.Contains("Limpeza do disco", Ok(Rodar(r, "\"operacao\": \"atualizar\"")));
            // Updating keeps the replaced server folder aside under exactly one
            // servidor-loja.anterior-* name.
            Assert.Single(Directory.GetDirectories(Norlatia(r), "servidor-loja.anterior-*"));
            string atualizador = Path.Combine(Programas.Build, "Atualizador", "NORLATIA-Instalador.exe");
            string baixado = Path.Combine(r, "Temp", "NORLATIA-Atualizador-velho.exe");
            // 2 << 20 bytes is 2 MiB, which the updater must delete and report as freed space
            // beginning "2,".
            File.WriteAllBytes(baixado, new byte[2 << 20]);
            Assert.Contains("Espaço liberado no disco: 2,", Ok(Rodar(r, "\"operacao\": \"atualizar\"", "", "/reabrir:pdv", atualizador)));
            Assert.False(File.Exists(baixado));
            Assert.True(File.Exists(Path.Combine(r, "ProgramData", "reabriu-pdv.txt")));
            // Only the programs, with another Windows account: not reopened, the shortcut is named.
            string caixa = Programas.Temporaria();
            Ok(Rodar(caixa, "\"modelo\": \"caixa\""));
            Assert.Contains("Abra o YANDÉ PDV pelo atalho", Ok(Rodar(caixa, "\"operacao\": \"atualizar\"", "", "/reabrir:pdv /simoutrousuario", atualizador)));
            // The updater build does nothing but update.
            Assert.Contains("só o atualizador", Rodar(Programas.Temporaria(), "\"modelo\": \"caixa\"", "", "", atualizador).Texto);
        }

        [Fact]
        public void CopiaCofreERecuperacoes()
        {
            string r = Copia(Base.Value.Item1), pen = Programas.Temporaria();
            Ok(Rodar(r, "\"operacao\": \"copia\""));
            string copia = Directory.GetDirectories(Path.Combine(r, "NORLATIA-Backup"), "norlatia-copia-*")[0];
            Assert.True(File.Exists(Path.Combine(copia, "config", "store-node.json")));
            // The recovery password on stdin protects the vault written to pen, which must hold a
            // .yrec file.
            Ok(Rodar(r, "\"operacao\": \"cofre\", \"pasta\": " + Json(pen), "senha-de-recuperacao-1\n"));
            string yrec = Directory.GetFiles(pen, "*.yrec")[0];
            string ordens = "\"pastaCopia\": " + Json(copia) + ", \"arquivoRecuperacao\": " + Json(yrec);

            string nova = Programas.Temporaria();
            var errada = Rodar(nova, "\"operacao\": \"recuperar\", " + ordens, "senha-errada-123456\n");
            // A wrong password must end with exit code 1 before any configuration appears on the
            // new root.
            Assert.True(errada.Codigo == 1 && errada.Texto.Contains("RESULTADO: FALHOU") && errada.Texto.Contains("a senha nao abre"), errada.Texto);
            Assert.False(File.Exists(Config(nova)));
            Ok(Rodar(nova, "\"operacao\": \"recuperar\", " + ordens, "senha-de-recuperacao-1\n"));
            Assert.True(File.Exists(Config(nova)) && ServidorInstalado(nova));
            string chave = Path.Combine("cofre", "chave-do-cofre.bin");
            // Recovery must restore the vault key byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dados(r), chave)), File.ReadAllBytes(Path.Combine(Dados(nova), chave)));

            string zerada = Zerada();
            // On a reset store, a wrong password keeps it reset and writes no configuration.
            Assert.Contains("A loja continua zerada", Rodar(zerada, "\"operacao\": \"zerado-recuperar\", " + ordens, "senha-errada-123456\n").Texto);
            Assert.False(File.Exists(Config(zerada)));
            Ok(Rodar(zerada, "\"operacao\": \"zerado-recuperar\", " + ordens, "senha-de-recuperacao-1\n"));
            // The right password restores the configuration, and the zerar folder stays.
            Assert.True(File.Exists(Config(zerada)) && Directory.Exists(Path.Combine(Dados(zerada), "zerar")));
        }

        [Fact]
        public void ZeradoConfigurarEVoltar()
        {
            string r = Zerada();
            Ok(Rodar(r, "\"operacao\": \"zerado-configurar\", \"modelo\": \"completo\", " + Loja.Replace("Mercadinho Teste", "Loja Nova"), "senha-do-dono-2\n\n"));
            Assert.Contains("Loja Nova", File.ReadAllText(Config(r)));
            // The PDV's old pairing folder is expected moved aside as exactly one
            // norlatia-computador.antigo-* folder.
            Assert.Single(Directory.GetDirectories(Path.Combine(r, "ProgramData", "pareamento-teste", Pdv), "norlatia-computador.antigo-*"));
            r = Zerada();
            Ok(Rodar(r, "\"operacao\": \"zerado-voltar\""));
            Assert.Contains("Mercadinho Teste", File.ReadAllText(Config(r)));
            // Going back restores the old store name and leaves no antes-de-zerar folder.
            Assert.Empty(Directory.GetDirectories(Dados(r), "antes-de-zerar-*"));
        }

        [Fact]
        public void PareamentosEAprovar()
        {
            string r = Copia(Base.Value.Item1), caixa = Programas.Temporaria();
            // A PDV on another computer asks the store server to pair, then the server is switched off.
            string pedido;
            // Waits for the server's first stdout line before starting the PDV; if the server ends
            // first, ReadLine gives null and programa is null.
            using (Process servidor = Iniciar(Path.Combine(Norlatia(r), "servidor-loja", "servico", "NorlatiaServidor.exe"), "--console --setup \"" + Config(r) + "\"", null))
            using (Process programa = servidor.StandardOutput.ReadLine() == null ? null : Iniciar(Programa(r, Pdv), "--norlatia-pareamento-local --norlatia-pareamento-porta=8444", caixa))
            {
                // The PDV's first line is split on spaces below: the second field is the request
                // and the third its code.
                pedido = programa.StandardOutput.ReadLine();
                try { programa.Kill(); } catch (InvalidOperationException) { } // it may have ended already
                // Closing stdin is how the test ends the server; it then waits for the exit before
                // checking pairings without it.
                servidor.StandardInput.Close();
                servidor.WaitForExit();
            }
            string[] p = pedido.Split(' ');
            Assert.Contains("PEDIDO\t" + p[1] + "\t" + p[2] + "\tpdv", Ok(Rodar(r, "\"operacao\": \"pareamentos\"")));
            // A code of 000000 is refused as not the request's own.
            Assert.Contains("não é o do pedido", Rodar(r, "\"operacao\": \"aprovar\", \"pedido\": \"" + p[1] + "\", \"codigo\": \"000000\", \"nome\": \"Caixa 2\"").Texto);
            // A caixa is paired, but the licence server has no seat for it.
            Assert.Contains("Caixa aprovado, mas não ativado", Ok(Rodar(r, "\"operacao\": \"aprovar\", \"pedido\": \"" + p[1] + "\", \"codigo\": \"" + p[2] + "\", \"nome\": \"Caixa 2\"")));
            Assert.Contains("Caixa 2", File.ReadAllText(Path.Combine(Dados(r), "dados", "computadores.json")));
        }

        [Fact]
        public void ErrosAntesDeTocarNoComputador()
        {
            string r = Programas.Temporaria();
            var s = Rodar(r, "\"modelo\": \"servidor\", " + Loja.Replace("Mercadinho Teste", " "), "senha-do-dono-1\n\n");
            // A blank store name fails with exit code 1, and the output gives the reason right
            // after the result line.
            Assert.True(s.Codigo == 1 && s.Texto.Contains("RESULTADO: FALHOU\nInforme o nome da loja ou do grupo."), s.Texto);
            // Neither Program Files nor the data folder may exist after this failure.
            Assert.False(Directory.Exists(Path.Combine(r, "Program Files")) || Directory.Exists(Dados(r)));
        }

        /// <summary>
        /// Doubles backslashes so a path fits in a JSON string, turning a\b into "a\\b".
        /// </summary>
        static string Json(string s) { return "\"" + s.Replace("\\", "\\\\") + "\""; }

        static Process Iniciar(string exe, string args, string dadosDoPrograma)
        {
            // A .exe is run under mono with its quoted path as the first argument; anything else
            // runs directly.
            var psi = new ProcessStartInfo(exe.EndsWith(".exe") ? "mono" : exe, exe.EndsWith(".exe") ? "\"" + exe + "\" " + args : args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Sistema };
            // The variable is set only when a folder is given, as for the PDV pointed at its own
            // caixa folder.
            if (dadosDoPrograma != null) psi.EnvironmentVariables["NORLATIA_INSTALACAO_DADOS_TESTE"] = dadosDoPrograma;
            return Process.Start(psi);
        }
    }
}
