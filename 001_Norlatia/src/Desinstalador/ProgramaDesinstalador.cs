using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Norlatia.Instalador;

namespace Norlatia.Desinstalador
{
    /// <summary>
    /// Entrada do NORLATIA-Desinstalador.exe. Modo normal: acha o
    /// norlatia-desinstalar.ps1 junto do .exe e pede o UAC. Depois copia o programa,
    /// o script e o VERSAO.txt para uma pasta nova em %WINDIR%\Temp e roda a cópia
    /// com /temporario. A cópia mostra as telas e, ao fechar, apaga a própria pasta.
    /// Assim o desinstalador não fica preso dentro da pasta que vai ser removida.
    /// /simular roda o script por cima de uma instalação falsa: com a janela, com a
    /// janela andando sozinha e tirando fotos (/roteiro), ou só no console.
    /// /ler relê um registro já gravado, e /capturas gera as fotos das telas.
    /// </summary>
    public static class ProgramaDesinstalador
    {
        /// <summary>
        /// The script must have exactly this name, both next to the .exe and inside the servico
        /// subfolder.
        /// </summary>
        public const string PS1 = "norlatia-desinstalar.ps1";
        /// <summary>
        /// The temporary copy always gets this name, whatever the running .exe is called.
        /// </summary>
        public const string NOME_TEMPORARIO = "NORLATIA-Desinstalador.exe";

        [STAThread]
        public static int Main(string[] args)
        {
            OpcoesDoDesinstalador op;
            try
            {
                op = OpcoesDoDesinstalador.Interpretar(args);
            }
            catch (Exception e)
            {
                // Bad arguments end with code 2 before any window or visual style is set up.
                MessageBox.Show(e.Message, "YANDÉ Commerce — desinstalação");
                return 2;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Modes are checked in this order: /capturas, then /ler, then /simular, then
            // /temporario, then the normal run. The first one present wins.
            if (op.Capturas != null)
            {
                return CapturasDoDesinstalador.Gerar(op.Capturas);
            }
            if (op.Ler != null)
            {
                return SemTela.Ler(op);
            }

            string pasta = Path.GetDirectoryName(Pacote.Executavel);

            if (op.Simular != null)
            {
                string ps1 = AcharPs1(pasta);
                if (ps1 == null)
                {
                    Console.Error.WriteLine("Não encontrei o norlatia-desinstalar.ps1 junto deste programa.");
                    return 2;
                }

                Simulacao falsa = new Simulacao
                {
                    Raiz = op.Simular,
                    Servico = op.SimServico,
                    Regras = op.SimRegras,
                    Aberto = op.SimAberto,
                };
                // The fake installation supplies its own pairing folder, so /pareamento is not
                // used in simulation.
                MotorDesinstalador motor = new MotorDesinstalador(ps1, falsa.Pareamento, falsa);

                if (op.SemTela)
                {
                    return SemTela.Simular(motor, op.Apagar);
                }

                JanelaDesinstalador j = new JanelaDesinstalador(null, motor, false, Versao());
                if (op.Roteiro == null)
                {
                    Application.Run(j);
                    // Without /roteiro the exit code is always 0, whatever the window ended with.
                    return 0;
                }
                RoteiroDaJanela roteiro = new RoteiroDaJanela(j, op.Roteiro, op.Apagar);
                Application.Run(j);
                return roteiro.Codigo;
            }

            if (op.Temporario)
            {
                // In /temporario mode the script was copied next to the .exe under this exact
                // name, so the servico subfolder is not searched.
                string ps1 = Path.Combine(pasta, PS1);
                if (!File.Exists(ps1))
                {
                    MessageBox.Show("Não encontrei o norlatia-desinstalar.ps1 junto deste programa.",
                        "YANDÉ Commerce — desinstalação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
                try
                {
                    Application.Run(new JanelaDesinstalador(null,
                        new MotorDesinstalador(ps1, string.IsNullOrEmpty(op.Pareamento) ? null : op.Pareamento, null),
                        false, Versao()));
                }
                finally
                {
                    // The temporary folder is removed even if the window throws.
                    LimparTemporaria(pasta);
                }
                return 0;
            }

            string achado = AcharPs1(pasta);
            if (achado == null)
            {
                MessageBox.Show(
                    "Não encontrei o norlatia-desinstalar.ps1 junto deste programa (" + pasta + ").\r\n" +
                    "Use o DESINSTALAR-NORLATIA.bat do kit do suporte.",
                    "YANDÉ Commerce — desinstalação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            // This is read before elevating. The elevated process may run under another
            // administrator account, whose ApplicationData is a different folder. Passing
            // /pareamento keeps the original user's folder for both the elevated run and the
            // temporary copy.
            string pareamento = op.Pareamento ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!EhAdministrador())
            {
                // Returns as soon as the elevated copy has started. That copy goes through this
                // same path again as administrator and then makes the temporary copy.
                return Elevar(Pacote.Executavel, string.IsNullOrEmpty(pareamento) ? "" : Util.Aspas("/pareamento:" + pareamento));
            }

            // copia o .exe e o ps1 para %WINDIR%\Temp e roda de lá (/temporario)
            try
            {
                string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // The folder is new on every run: 12 of the 32 hex digits of a GUID, for example
                // NORLATIA-desinstalar-3f9a0c1b7e2d. File.Copy below does not overwrite, so a
                // reused folder would throw.
                string temporaria = Path.Combine(windir, "Temp", "NORLATIA-desinstalar-" + Guid.NewGuid().ToString("N").Substring(0, 12));
                Directory.CreateDirectory(temporaria);

                File.Copy(Pacote.Executavel, Path.Combine(temporaria, NOME_TEMPORARIO));
                File.Copy(achado, Path.Combine(temporaria, PS1));
                string arquivoDaVersao = AcharVersao(pasta);
                if (arquivoDaVersao != null)
                {
                    // VERSAO.txt goes beside the copied .exe, the first place AcharVersao looks.
                    // That lets Versao() in the temporary run still find it.
                    File.Copy(arquivoDaVersao, Path.Combine(temporaria, "VERSAO.txt"));
                }

                string argumentos = "/temporario" + (string.IsNullOrEmpty(pareamento) ? "" : " " + Util.Aspas("/pareamento:" + pareamento));
                // Started directly, without the shell. This process is already administrator, so
                // the child runs with the same rights and no second UAC prompt. We return 0 at
                // once and the copy runs on its own.
                Process.Start(new ProcessStartInfo(Path.Combine(temporaria, NOME_TEMPORARIO), argumentos)
                {
                    UseShellExecute = false,
                    WorkingDirectory = temporaria,
                });
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show(
                    "Não consegui preparar o desinstalador: " + e.Message,
                    "YANDÉ Commerce — desinstalação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        private static bool EhAdministrador()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static int Elevar(string exe, string argumentos)
        {
            try
            {
                Process.Start(new ProcessStartInfo(exe, argumentos)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Environment.SystemDirectory,
                });
                return 0;
            }
            catch (Win32Exception) // o usuário não aceitou o UAC
            {
                MessageBox.Show(
                    "Desinstalar precisa de permissão de administrador.\r\n" +
                    "Abra o desinstalador de novo e responda \"Sim\" na pergunta do Windows.",
                    "YANDÉ Commerce — desinstalação", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
        }

        /// <summary>apaga a pasta da cópia que tirou o programa do caminho onde está instalado</summary>
        private static void LimparTemporaria(string dir)
        {
            try
            {
                // o cmd apaga depois, para o .exe já ter fechado
                string certo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") + "\\";
                // This guard must match the name built in Main: a folder directly under
                // %WINDIR%\Temp\ whose name starts with NORLATIA-desinstalar-. The trailing
                // backslash stops a sibling such as Temp2 from matching. If the naming in Main
                // changes, this check has to change with it, or cleanup silently stops.
                if (!dir.StartsWith(certo, StringComparison.OrdinalIgnoreCase) ||
                    !Path.GetFileName(dir).StartsWith("NORLATIA-desinstalar-"))
                {
                    return; // nunca apaga nada fora de onde o programa mesmo se criou
                }
                // ping -n 4 sends four echoes about a second apart, so rd starts roughly three
                // seconds later. By then this process has exited and its .exe in the folder can be
                // deleted. CreateNoWindow keeps the console from flashing.
                Process.Start(new ProcessStartInfo("cmd.exe", "/d /c ping -n 4 127.0.0.1 >nul & rd /s /q " + Util.Aspas(dir))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Environment.SystemDirectory,
                });
            }
            catch
            {
                // fica a pasta na Temp do Windows
            }
        }

        /// <summary>O norlatia-desinstalar.ps1 fica na pasta do desinstalador ou na subpasta servico.</summary>
        public static string AcharPs1(string dir)
        {
            foreach (string candidato in new[] { Path.Combine(dir, PS1), Path.Combine(dir, "servico", PS1) })
            {
                if (File.Exists(candidato))
                {
                    return candidato;
                }
            }
            return null;
        }

        /// <summary>O VERSAO.txt que o instalador deixou: do lado do .exe, nas pastas programas ou servidor-loja, ou na pasta de cima.</summary>
        public static string AcharVersao(string dir)
        {
            List<string> candidatos = new List<string>
            {
                Path.Combine(dir, "VERSAO.txt"),
                Path.Combine(dir, "programas", "VERSAO.txt"),
                Path.Combine(dir, "servidor-loja", "VERSAO.txt")
            };
            // At a drive root GetDirectoryName returns null, so the parent-folder candidate is
            // skipped.
            string acima = Path.GetDirectoryName(dir);
            if (acima != null)
            {
                candidatos.Add(Path.Combine(acima, "VERSAO.txt"));
            }
            // The first existing file in the list order wins.
            foreach (string candidato in candidatos)
            {
                if (File.Exists(candidato))
                {
                    return candidato;
                }
            }
            return null;
        }

        public static string Versao()
        {
            // Any failure gives an empty version instead of stopping the uninstaller.
            try
            {
                string arquivoDaVersao = AcharVersao(Path.GetDirectoryName(Pacote.Executavel));
                if (arquivoDaVersao == null)
                {
                    return "";
                }
                using (Ambiente a = new Ambiente { KitExterno = Path.GetDirectoryName(arquivoDaVersao) })
                {
                    return Programa.Versao(a);
                }
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// O mesmo motor, o mesmo script e a mesma leitura da janela, mas sem telas:
    /// o resultado sai no console. Serve para testar o motor sem clicar em nada.
    /// </summary>
    public static class SemTela
    {
        /// <summary>Saída em UTF-8 sem BOM, que passa a ser também o Console.Out.</summary>
        private static TextWriter Saida()
        {
            // There is no BOM, so the first line of output is clean for tools that read it.
            // AutoFlush keeps lines in order if the process ends early. SetOut sends other Console
            // writes through the same encoding.
            TextWriter w = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(w);
            return w;
        }

        private static string LinhaDoInventario(Inventario i)
        {
            return "INVENTARIO servico=" + i.Servico + " regras=" + i.Regras.Count + " abertos=" + i.Abertos.Count +
                   " itens=" + i.Itens + " desinstaladores=" + i.Desinstaladores +
                   " servidor=" + (i.TemServidor ? "sim" : "nao") + " pdv=" + (i.TemPdv ? "sim" : "nao") +
                   " retaguarda=" + (i.TemRetaguarda ? "sim" : "nao") +
                   " versoes=" + i.VersoesGuardadas + " atalhos=" + i.Atalhos +
                   " dados=" + (i.TemDados ? i.ArquivosDosDados + "/" + i.BytesDosDados : "ausentes") +
                   " pareamentos=" + i.Pareamentos.Count + " nada=" + (i.Nada ? "sim" : "nao");
        }

        public static int Simular(MotorDesinstalador motor, bool apagar)
        {
            TextWriter saida = Saida();

            List<string> procura = new List<string>(); // tudo o que a procura escreveu
            // The whole search output is collected before parsing, because Inventario.Ler needs
            // every line plus the exit code.
            int codigo = motor.Procurar(delegate(string l) { procura.Add(l); });

            foreach (string linha in procura)
            {
                saida.WriteLine("P| " + linha);
            }

            Inventario inv;
            try
            {
                inv = Inventario.Ler(procura, codigo);
            }
            catch (FalhaDeInstalacao e)
            {
                saida.WriteLine("PROCURA_FALHOU " + e.Message);
                return 1;
            }

            saida.WriteLine(LinhaDoInventario(inv));
            if (inv.Nada)
            {
                saida.WriteLine("FIM nada");
                return 0;
            }

            // Data deletion is requested only when data actually exists, even with /apagar.
            Escolhas escolhas = new Escolhas { ApagarDados = apagar && inv.TemDados, PastaBackup = inv.PastaBackup };
            List<Passo> passos = Roteiro.Montar(inv, escolhas);
            Leitor leitor = new Leitor(passos);
            saida.WriteLine("PASSOS_NA_TELA " + passos.Count + " CARIMBO " + escolhas.Carimbo);

            int codigoDaRemocao = motor.Desinstalar(escolhas, delegate(string l)
            {
                saida.WriteLine("| " + l);
                leitor.Linha(l);
            });
            leitor.Terminar(codigoDaRemocao);

            saida.Write(leitor.Relatorio(codigoDaRemocao));
            saida.WriteLine("COPIA_DESTINO " + escolhas.DestinoDaCopia);

            // The exit code is 0 only when the reader found no error in the log.
            return leitor.Erro == null ? 0 : 1;
        }

        /// <summary>A mesma leitura que a janela faz (Leitor), mas com a procura e o registro lidos de arquivos</summary>
        public static int Ler(OpcoesDoDesinstalador op)
        {
            TextWriter saida = Saida();

            Inventario inv;
            try
            {
                // A saved search has no exit code, so 0 is assumed.
                inv = Inventario.Ler(File.ReadAllLines(op.Procura, Encoding.UTF8), 0);
            }
            catch (FalhaDeInstalacao e)
            {
                saida.WriteLine("PROCURA_FALHOU " + e.Message);
                return 1;
            }
            saida.WriteLine(LinhaDoInventario(inv));

            Escolhas escolhas = new Escolhas { ApagarDados = op.Apagar && inv.TemDados, PastaBackup = inv.PastaBackup };

            List<Passo> passos = Roteiro.Montar(inv, escolhas);
            Leitor leitor = new Leitor(passos);

            // mesma ordem das linhas que o PowerShell mandaria pelo canal
            foreach (string linha in File.ReadAllLines(op.Ler, Encoding.UTF8))
            {
                leitor.Linha(linha);
            }
            leitor.Terminar(op.Codigo);

            saida.Write(leitor.Relatorio(op.Codigo));

            // Returns 0 even when the replayed log ends in an error. Only a failed search gives 1.
            return 0;
        }
    }

    /// <summary>
    /// Leva a janela da simulação sozinha pelas telas, fora da vista, e tira uma foto
    /// de cada passo. Se em três minutos não chegar ao fim, para e fecha a janela.
    /// </summary>
    public sealed class RoteiroDaJanela
    {
        /// <summary>0 se a simulação chegou ao fim sem erro; 3 se parou por tempo; 1 nos outros casos.</summary>
        public int Codigo = 1;

        /// <summary>
        /// The three-minute limit counts from construction, which is slightly before the window is
        /// shown.
        /// </summary>
        private readonly DateTime inicio = DateTime.UtcNow;
        private readonly JanelaDesinstalador j;
        private readonly string pasta;
        private readonly bool apagar;
        private readonly Timer relogio;
        private int fase;
        private bool fotoDaCopia, fotoDaRemocao;

        /// <summary>Foto da janela inteira, a que estiver aberta agora, com o nome pedido</summary>
        private void Foto(string nome)
        {
            using (Bitmap bmp = new Bitmap(j.Width, j.Height))
            {
                Ui.Foto(j, bmp);
                bmp.Save(Path.Combine(pasta, nome + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        private void Passo()
        {
            Tela t = j.Atual;

            // 180 seconds is the three minutes. Code 3 separates a timeout from a failure (1).
            if ((DateTime.UtcNow - inicio).TotalSeconds > 180)
            {
                relogio.Stop();
                Codigo = 3;
                Foto("r9-parou-por-tempo");
                j.Close();
                return;
            }

            // The final screen jumps to phase 9 from any phase. Error paths that skip the
            // confirmation or summary still get photographed and closed.
            if (t is TelaFim && fase < 9)
            {
                fase = 9;
            }

            switch (fase)
            {
                case 0: // inicio
                    // A wrong screen just waits for the next tick (30 ms). The phase does not
                    // advance.
                    if (!(t is TelaInicio)) return;
                    Foto("r1-inicio");
                    if (apagar)
                    {
                        ((RadioButton)t.Controls["apagar"]).Checked = true;
                    }
                    j.Continuar();
                    fase = 1;
                    break;
                case 1: // apagando: confirmação e resumo
                    // The confirmation screen only shows up when deleting data, so phase 1 stays
                    // open until the summary appears.
                    if (t is TelaConfirmacao)
                    {
                        ((TelaConfirmacao)t).Digitar("APAGAR");
                        Foto("r2-confirmacao");
                        j.Continuar();
                        break;
                    }
                    if (t is TelaResumo)
                    {
                        Foto("r3-resumo");
                        j.Continuar();
                        fase = 2;
                    }
                    break;
                case 2: // a copia de segurança esta andando: foto no meio da barra
                    if (!(t is TelaProgresso)) return;
                    Passo c = j.Passos.Find(delegate(Passo p) { return p.Tipo == "copia"; });
                    Passo rm = j.Passos.Find(delegate(Passo p) { return p.Tipo == "remover"; });
                    // The copy is photographed only mid-way, with at least 1 and at most Total-1
                    // files done, so the bar is partly filled. The flag limits it to one photo.
                    if (!fotoDaCopia && c != null && c.Estado == EstadoDoPasso.Andando && c.ComContagem && c.Feitos > 0 && c.Feitos < c.Total)
                    {
                        Foto("r4-progresso-copia");
                        fotoDaCopia = true;
                    }
                    if (!fotoDaRemocao && rm != null && rm.Estado == EstadoDoPasso.Andando && rm.ComContagem && rm.Feitos > 0)
                    {
                        Foto("r4b-progresso-remocao");
                        fotoDaRemocao = true;
                    }
                    break;
                case 9: // a janela final: foto e fecha, o Main conta o resultado
                    relogio.Stop();
                    Foto("r5-fim");
                    // Code 0 requires no error and an installation that was actually found.
                    Codigo = (j.Erro == null && !j.Nada) ? 0 : 1;
                    j.Close();
                    break;
            }
        }

        public RoteiroDaJanela(JanelaDesinstalador j, string pasta, bool apagar)
        {
            Directory.CreateDirectory(pasta);
            this.j = j;
            this.pasta = pasta;
            this.apagar = apagar;
            j.RespostaAutomatica = true;
            j.StartPosition = FormStartPosition.Manual;
            // The window is far off-screen and hidden from the taskbar. DrawToBitmap still renders
            // it.
            j.Location = new Point(-4000, -4000);
            j.ShowInTaskbar = false;
            // This is the Windows Forms timer, so Passo runs on the UI thread and can touch the
            // controls.
            relogio = new Timer { Interval = 30 };
            relogio.Tick += delegate { Passo(); };
            // The timer starts only once the window is shown, so the first tick already has a
            // screen.
            j.Shown += delegate { relogio.Start(); };
        }
    }

    /// <summary>
    /// Gera as fotos de cada tela do desinstalador (/capturas), com um inventário de
    /// exemplo e os estados dos passos montados à mão, sem rodar o script.
    /// </summary>
    public static class CapturasDoDesinstalador
    {
        /// <summary>
        /// A fixed stamp keeps the photographed texts the same on every run.
        /// </summary>
        private const string CARIMBO = "20261016-143000";

        /// <summary>Um inventário de exemplo, com servidor, PDV, Retaguarda, dados da loja, regras e pareamentos.</summary>
        private static Inventario Exemplo()
        {
            Inventario i = new Inventario();
            i.Servico = "ligado";
            i.TemServidor = true;
            i.TemPdv = true;
            i.TemRetaguarda = true;
            i.TemDados = true;
            i.VersoesGuardadas = 2;
            i.Atalhos = 4;
            i.Itens = 12;
            i.Desinstaladores = 4;
            i.ItensParaRemover = 16;
            i.ArquivosDosDados = 3512;
            // 671169874 bytes / 1048576 is about 640 MB, the size shown in the copy step detail
            // below.
            i.BytesDosDados = 671169874L;
            i.LivreNoDisco = 126701535232L;
            i.Abertos.Add("NORLATIA PDV");
            i.Regras.Add("NORLATIA servidor da loja (8443)");
            i.Regras.Add("NORLATIA pareamento (8444)");
            i.Pareamentos.Add("%APPDATA%\\NORLATIA PDV\\norlatia-computador");
            i.Pareamentos.Add("%APPDATA%\\NORLATIA Retaguarda\\norlatia-computador");
            return i;
        }

        private static void Estado(Passo p, EstadoDoPasso e, string detalhe)
        {
            p.Estado = e;
            p.Detalhe = detalhe;
        }

        public static int Gerar(string pasta)
        {
            Directory.CreateDirectory(pasta);
            Inventario inv = Exemplo();

            JanelaDesinstalador j = new JanelaDesinstalador(null, null, true, ProgramaDesinstalador.Versao());
            j.StartPosition = FormStartPosition.Manual;
            j.Location = new Point(-4000, -4000);
            j.ShowInTaskbar = false;
            j.E.Carimbo = CARIMBO;
            j.Show();

            // a foto é da janela sozinha, sem o que estiver por cima na tela
            Action<Form, string> foto = delegate(Form f, string nome)
            {
                // Pending paints run before capture, so the bitmap shows the state just set.
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                {
                    Ui.Foto(f, bmp);
                    bmp.Save(Path.Combine(pasta, nome + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            };

            // 00 a procura, antes de haver inventário
            foto(j, "00-procurando");

            // 01 abertura, e com a opção de apagar os dados marcada
            j.Inv = inv;
            j.E.PastaBackup = inv.PastaBackup;
            j.Mostrar(new TelaInicio(j));
            foto(j, "01-inicio");
            ((RadioButton)j.Atual.Controls["apagar"]).Checked = true;
            foto(j, "01b-inicio-apagar");
            j.Atual.Validar();

            // 02 a confirmação, vazia e com a palavra digitada
            TelaConfirmacao confirmacao = new TelaConfirmacao(j);
            j.Ir(confirmacao);
            foto(j, "02-confirmacao");
            confirmacao.Digitar("APAGAR");
            foto(j, "02b-confirmacao-apagar-digitado");

            // 03 o resumo e a caixa de "tem certeza", aberta fora da tela
            j.Ir(new TelaResumo(j));
            foto(j, "03-resumo");
            // The dialog is also opened off-screen so only it is captured.
            using (DialogoTemCerteza atencao = new DialogoTemCerteza(j))
            {
                atencao.StartPosition = FormStartPosition.Manual;
                atencao.Location = new Point(-4000, -3000);
                atencao.Show();
                foto(atencao, "03b-tem-certeza");
                atencao.Close();
            }

            // 04 a cópia de segurança andando e, depois, a remoção já começada
            List<Passo> passos = j.Passos;
            // These indexes assume the order Roteiro.Montar gives for the example inventory with
            // deletion on: 0 closes programs, 1 stops the service, 2 copies, 3 to 6 remove. If
            // that order changes, the states land on the wrong steps.
            Estado(passos[0], EstadoDoPasso.Feito, "fechado: NORLATIA PDV");
            Estado(passos[1], EstadoDoPasso.Feito, "parado");
            Estado(passos[2], EstadoDoPasso.Andando, "copiando para C:\\NORLATIA-Backup");
            passos[2].Feitos = 1240;
            passos[2].Bytes = 220200960;
            passos[2].ComContagem = true;

            TelaProgresso progresso = new TelaProgresso(j);
            j.Ir(progresso);
            progresso.Registro(string.Join("\r\n", new string[] {
                "  encontrado: desinstalador (.ps1) (C:\\Program Files\\NORLATIA\\norlatia-desinstalar.ps1)",
                "  dados da loja (C:\\ProgramData\\Norlatia): vao ser APAGADOS, depois de copiados para C:\\NORLATIA-Backup\\antes-de-desinstalar-20261016-143000",
                "  driver do leitor de digital (Futronic): FICA no Windows (pode servir a outros programas)",
                "",
                "1/7 fechando o PDV e a Retaguarda",
                "  fechado: NORLATIA PDV",
                "2/7 parando o servidor da loja",
                "Parando o servidor da loja...",
                "3/7 copia de seguranca dos dados para C:\\NORLATIA-Backup\\antes-de-desinstalar-20261016-143000"
            }));
            foto(j, "04-progresso-copia");

            Estado(passos[2], EstadoDoPasso.Feito, "3.512 arquivos · 640 MB, conferidos");
            Estado(passos[3], EstadoDoPasso.Feito, "removido: NorlatiaServidor");
            Estado(passos[4], EstadoDoPasso.Feito, "2 regras removidas");
            Estado(passos[5], EstadoDoPasso.Feito, "2 pastas renomeadas");
            Estado(passos[6], EstadoDoPasso.Andando, "removido: NORLATIA Retaguarda");
            passos[6].Feitos = 9;
            passos[6].ComContagem = true;
            progresso.RegistroVisivel = false; // na remoção, os passos sem o registro
            progresso.Atualizar();
            foto(j, "04b-progresso-remocao");

            // 05 o fim sem erro
            foreach (Passo pp in passos)
            {
                // Skipped steps stay skipped on the end screen.
                if (pp.Estado != EstadoDoPasso.Pulado)
                {
                    pp.Estado = EstadoDoPasso.Feito;
                }
            }
            j.Erro = null;
            j.Removidos = 17;
            j.CopiaFeita = 3512;
            j.Renomeados = 2;
            j.ArquivoDoRegistro = "C:\\NORLATIA-Backup\\desinstalar-20261016-143000.log";
            j.Mostrar(new TelaFim(j));
            foto(j, "05-fim");

            // 06 a cópia que falhou: nada foi removido
            j.Passos = passos = Roteiro.Montar(inv, j.E);
            Estado(passos[0], EstadoDoPasso.Feito, "fechado: NORLATIA PDV");
            Estado(passos[1], EstadoDoPasso.Feito, "parado; ligado de novo");
            Estado(passos[2], EstadoDoPasso.Falhou, "parou em 1.240 de 3.512 arquivos");
            // After a failed copy every later step is NaoFeito, not Falhou, and no item was
            // removed.
            for (int i = 3; i < passos.Count; i++)
            {
                Estado(passos[i], EstadoDoPasso.NaoFeito, "não feito");
            }
            j.Erro = "A cópia de segurança dos dados falhou.";
            j.ErroDetalhe = "Mensagem do desinstalador: a copia de seguranca dos dados falhou (a copia ficou com 1240 arquivos e os dados tem 3512; confira o espaco em disco). Nada foi removido; os dados continuam em C:\\ProgramData\\Norlatia.";
            j.NadaApagado = true;
            j.OQueFazer = "Libere espaço no disco (ou escolha outra pasta para a cópia, como um pendrive) e abra o desinstalador de novo. Se não der, envie o registro ao suporte da YANDÉ.";
            j.ArquivoDoRegistro = "C:\\ProgramData\\Norlatia\\instalador\\desinstalar-20261016-143000.log";
            j.Mostrar(new TelaFim(j));
            foto(j, "06-fim-com-erro");

            // 03c e 05b sem apagar os dados: o resumo e a janela final
            j.E.ApagarDados = false;
            j.Erro = null;
            j.ErroDetalhe = null;
            j.OQueFazer = null;
            j.NadaApagado = false;
            j.Renomeados = -1;
            j.Ir(new TelaResumo(j));
            foto(j, "03c-resumo-mantendo-dados");
            passos = j.Passos;
            foreach (Passo pp in passos)
            {
                if (pp.Estado != EstadoDoPasso.Pulado)
                {
                    pp.Estado = EstadoDoPasso.Feito;
                }
            }
            j.Removidos = 16;
            j.ArquivoDoRegistro = "C:\\ProgramData\\Norlatia\\instalador\\desinstalar-20261016-143000.log";
            j.Mostrar(new TelaFim(j));
            foto(j, "05b-fim-mantendo-dados");

            // 06b a remoção que ficou pela metade
            Estado(passos[0], EstadoDoPasso.Feito, "fechado: NORLATIA PDV");
            Estado(passos[1], EstadoDoPasso.Feito, "parado");
            Estado(passos[3], EstadoDoPasso.Feito, "removido: NorlatiaServidor");
            Estado(passos[4], EstadoDoPasso.Feito, "2 regras removidas");
            Estado(passos[5], EstadoDoPasso.Falhou, "15 de 16 itens removidos");
            j.Erro = "Nem tudo foi removido.";
            j.ErroDetalhe = "NÃO removido: NORLATIA PDV (C:\\Program Files\\NORLATIA\\programas\\NORLATIA PDV-win32-x64). O desinstalador ficou em C:\\Program Files\\NORLATIA para rodar de novo.";
            j.NadaApagado = false;
            j.OQueFazer = "Feche os programas da YANDÉ (ou reinicie o computador) e rode o desinstalador de novo: menu Iniciar › NORLATIA › Desinstalar NORLATIA Commerce.";
            j.Mostrar(new TelaFim(j));
            foto(j, "06b-fim-incompleto");

            // 07 nada para remover
            j.Erro = null;
            j.Nada = true;
            // An empty inventory is what the "nothing to remove" screen is drawn from.
            j.Inv = new Inventario();
            j.ArquivoDoRegistro = "C:\\Windows\\Temp\\desinstalar-20261016-143000.log";
            j.Mostrar(new TelaFim(j));
            foto(j, "07-nada-para-remover");

            // Application.Run is never called here, so the window has to be disposed by hand.
            j.Dispose();
            return 0;
        }
    }

    /// <summary>
    /// Falhou marks the step that broke. NaoFeito marks the steps after it that never ran.
    /// </summary>
    public enum EstadoDoPasso
    {
        AFazer,
        Andando,
        Feito,
        Pulado,
        Falhou,
        NaoFeito,
    }
}

namespace Norlatia.Instalador
{
    public enum Modelo
    {
        Completo,
        Servidor,
        Caixa,
    }
}
