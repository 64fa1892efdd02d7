/*
 * Installer entry point: it parses the options, requires administrator rights (relaunching itself
 * elevated when a window may be shown) and takes a single-instance lock. It then builds an
 * Ambiente and runs screenshot generation, unattended mode or the wizard window. Its own exit
 * codes are 0 for a normal run or a relaunch, 1 without rights, 2 for bad options and 3 when
 * another instance is open; capture and unattended modes return theirs. It also reads the kit's
 * version and news texts, from the external kit folder when there is one and from the package
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace Norlatia.Instalador
{
    public static class Programa
    {
        private static string[] novidades;

        [STAThread]
        public static int Main(string[] args)
        {
            // Moves the working directory to the system folder, ignoring any failure.
            try { Directory.SetCurrentDirectory(Environment.SystemDirectory); }
            catch { }
            Opcoes op;
            try
            {
                op = Opcoes.Ler(args);
            }
            catch (FalhaDeInstalacao ex)
            {
                MessageBox.Show(ex.Message, "YANDÉ Commerce");
                return 2;
            }
            // An answers file means unattended mode, which never opens the wizard.
            bool silencioso = op.Respostas != null;
            // The lock name is built from the install folder under Program Files, or under the
            // simulation root when simulating, so simulated runs use a separate lock.
            string arquivoDaTrava = TravaDeInstancia.NomeDaPasta(Path.Combine(op.Simular != null ? Path.Combine(op.Simular, "Program Files") : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NORLATIA"));

            if (op.Simular == null && !EhAdministrador())
            {
                if (silencioso)
                {
                    // Silent mode runs without a window, so it cannot show the elevation prompt.
                    Console.Error.WriteLine("Execute em um prompt de administrador.");
                    return 1;
                }
                // Without rights, an open instance is reported instead of prompting for elevation;
                // otherwise the same arguments go to an elevated copy and this process returns.
                return TravaDeInstancia.JaAberto(arquivoDaTrava) ? AvisarJaAberto(op) : Elevar(args);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (TravaDeInstancia trava = TravaDeInstancia.Pegar(arquivoDaTrava))
            {
                // A null lock is treated as another instance being open.
                if (trava == null) return AvisarJaAberto(op);
                using (Ambiente amb = Ambiente.Criar(op))
                {
                    if (op.Capturas != null) return Capturas.Gerar(amb, op.Capturas);
                    if (silencioso) return Silencioso.Rodar(amb, op.Respostas);

                    Assistente janela = new Assistente(amb, false);
                    if (op.Tela != null) new RoteiroDeTela(janela, op.Tela);
                    Application.Run(janela);
                    return 0;
                }
            }
        }

        private static int AvisarJaAberto(Opcoes op)
        {
            bool atualizando;
            try
            {
                // Only chooses the wording; any read error falls back to the installer wording.
                atualizando = op.Kit != null ? File.Exists(Path.Combine(op.Kit, "ATUALIZADOR.txt")) : Pacote.LerTexto("ATUALIZADOR.txt") != null;
            }
            catch
            {
                atualizando = false;
            }
            string mensagem = (atualizando ? "O atualizador" : "O instalador") + " já está aberto neste computador.\r\nUse a janela que está aberta ou espere ela terminar. Nada foi alterado.";
            // The report follows how the run was started: console lines for unattended mode, a
            // result file beside the screen script, or a message box.
            if (op.Respostas != null)
            {
                // UTF-8 without a byte-order mark, flushed on each line.
                StreamWriter saida = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                saida.WriteLine("RESULTADO: FALHOU");
                saida.WriteLine(mensagem);
                return 3;
            }
            if (op.Tela != null)
            {
                File.WriteAllText(op.Tela + ".resultado.txt", mensagem);
                return 3;
            }
            MessageBox.Show(mensagem, "YANDÉ Commerce", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 3;
        }

        private static bool EhAdministrador()
        {
            using (WindowsIdentity atual = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(atual).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static int Elevar(string[] args)
        {
            try
            {
                List<string> argumentos = new List<string>();
                // Each argument is quoted again so values with spaces survive the relaunch.
                foreach (string a in args) argumentos.Add(Util.Aspas(a));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Pacote.Executavel, string.Join(" ", argumentos.ToArray()))
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Environment.SystemDirectory
                });
                return 0;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Reached when the elevation prompt is declined or the elevated start fails.
                MessageBox.Show("A instalação precisa de permissão de administrador.\r\nAbra o instalador de novo e responda \"Sim\" na pergunta do Windows.", "YANDÉ Commerce", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
        }

        // A versão do kit, lida de VERSAO.txt. Em branco se não houver.
        public static string Versao(Ambiente amb)
        {
            try
            {
                string conteudo = amb.KitExterno != null ? File.ReadAllText(Path.Combine(amb.KitExterno, "VERSAO.txt")) : Pacote.LerTexto("VERSAO.txt");
                string commit = "", montada = "";
                foreach (string linha in (conteudo ?? "").Split('\n'))
                {
                    string l = linha.Trim();
                    if (l.StartsWith("commit "))
                    {
                        commit = l.Substring(7);
                    }
                    else if (l.StartsWith("montado em ") && l.Length >= 21)
                    {
                        // Assumes the year at characters 11–14, the month at 16–17 and the day at
                        // 19–20 after "montado em ", and rebuilds it as day/month/year; the length
                        // check keeps the substrings in range.
                        montada = l.Substring(19, 2) + "/" + l.Substring(16, 2) + "/" + l.Substring(11, 4);
                    }
                }
                // Without a commit line the version is blank, even if a build date was found.
                return commit.Length == 0 ? "" : "versão " + commit + (montada.Length > 0 ? " · " + montada : "");
            }
            catch
            {
                return "";
            }
        }

        // As novidades da versão do kit; vazio quando o kit não as traz.
        public static string[] Novidades(Ambiente amb)
        {
            // Cached after the first call for the life of the process, including an empty result,
            // so later calls ignore amb.
            if (novidades != null) return novidades;
            List<string> linhas = new List<string>();
            try
            {
                string texto = amb.KitExterno != null ? (File.Exists(Path.Combine(amb.KitExterno, "NOVIDADES.txt")) ? File.ReadAllText(Path.Combine(amb.KitExterno, "NOVIDADES.txt")) : null) : Pacote.LerTexto("NOVIDADES.txt");
                foreach (string linha in (texto ?? "").Split('\n'))
                {
                    string l = linha.Trim();
                    // Keeps at most the first 15 non-blank lines, trimmed.
                    if (l.Length > 0 && linhas.Count < 15) linhas.Add(l);
                }
            }
            catch
            {
                // A read error yields no news rather than a partial list.
                linhas.Clear();
            }
            novidades = linhas.ToArray();
            return novidades;
        }

        // Em branco quando o kit não traz novidades.
        public static string TextoDasNovidades(Ambiente amb)
        {
            string[] n = Novidades(amb);
            if (n.Length == 0) return "";
            List<string> linhas = new List<string>();
            linhas.Add("NOVIDADES DESTA VERSÃO");
            foreach (string linha in n) linhas.Add("• " + linha);
            return string.Join("\r\n", linhas.ToArray());
        }
    }
}
