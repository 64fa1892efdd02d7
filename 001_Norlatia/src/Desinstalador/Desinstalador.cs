/*
 * Runs a Windows Forms wizard on top of an uninstall engine, and parses the command-line switches
 * that configure it. If the constructor gets an inventory it opens on the start screen. Otherwise
 * it shows a searching screen and, once the form is shown, runs the engine's search on a pool
 * thread, then turns the collected lines into an Inventario. Screens advance through Proxima and
 * are pushed on a stack so Voltar can pop them. Rodar runs the removal on its own thread and
 * marshals every output line to the UI thread, where a Leitor interprets it. Rodou copies the
 * Leitor's results into the form's fields, writes the log and shows the final screen through
 * Terminou.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Norlatia.Instalador;

namespace Norlatia.Desinstalador
{
    public sealed class JanelaDesinstalador : Form
    {
        internal Inventario Inv;
        internal readonly Escolhas E = new Escolhas();
        internal readonly bool Captura;
        internal readonly MotorDesinstalador Motor;
        private readonly string versao;
        internal List<Passo> Passos = new List<Passo>();

        internal string Erro;
        internal string ErroDetalhe;
        internal string OQueFazer;
        internal string ArquivoDoRegistro;
        internal string CopiaEm;
        internal bool NadaApagado;
        internal bool Nada;
        /// <summary>
        /// -1 means no run has reported yet; Rodou overwrites these with the Leitor's counts once
        /// the engine finishes.
        /// </summary>
        internal int Removidos = -1, Renomeados = -1;
        internal long CopiaFeita = -1;
        internal List<string> Pendentes = new List<string>(), Ficou = new List<string>();
        internal readonly StringBuilder Registro = new StringBuilder();

        private readonly Label titulo, sub;
        private readonly Panel centro;
        private readonly Button voltar, avancar, cancelar;
        private Tela atual;
        private readonly Stack<Tela> anteriores = new Stack<Tela>();
        /// <summary>
        /// ocupado blocks closing, going back and advancing; terminou skips the exit confirmation;
        /// procurando makes closing stop the engine's search.
        /// </summary>
        private bool ocupado, terminou, procurando;
        /// <summary>
        /// When set, the summary screen advances without asking DialogoTemCerteza.
        /// </summary>
        internal bool RespostaAutomatica;

        public JanelaDesinstalador(Inventario inv, MotorDesinstalador motor, bool captura, string versao)
        {
            Inv = inv;
            Motor = motor;
            Captura = captura;
            this.versao = versao ?? "";
            // The backup folder choice starts from the inventory's value; Procurou repeats this
            // when the inventory arrives later.
            if (inv != null) E.PastaBackup = inv.PastaBackup;

            // Motor.Sim being non-null marks a simulation run, and the title says so.
            Text = "YANDÉ Commerce — desinstalação" + (motor != null && motor.Sim != null ? "  [SIMULAÇÃO: só pastas de teste]" : "");
            Font = Ui.Fonte;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 540);
            // If the icon cannot be extracted the error is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Pacote.Executavel); } catch { }

            Panel topo = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White };
            Controls.Add(topo);
            titulo = new Label { Left = 20, Top = 12, Width = 720, Height = 28, Font = new Font("Segoe UI", 13.5f, FontStyle.Bold), ForeColor = Ui.Verde };
            topo.Controls.Add(titulo);
            sub = new Label { Left = 20, Top = 40, Width = 720, Height = 32, Font = Ui.Fonte, ForeColor = Ui.Cinza };
            topo.Controls.Add(sub);

            Panel baixo = new Panel { Dock = DockStyle.Bottom, Height = 52 };
            Controls.Add(baixo);
            baixo.Controls.Add(new Label { Left = 0, Top = 0, Width = 760, Height = 1, BackColor = SystemColors.ControlDark });
            baixo.Controls.Add(new Label { Left = 20, Top = 18, Width = 330, Height = 18, Font = Ui.Pequena, ForeColor = Ui.Cinza, Text = versao ?? "" });
            voltar = Ui.Botao(baixo, "< Voltar", 430, 12, 100);
            avancar = Ui.Botao(baixo, "Continuar >", 536, 12, 100);
            cancelar = Ui.Botao(baixo, "Cancelar", 648, 12, 92);
            voltar.Click += (s, e) => Voltar();
            avancar.Click += (s, e) => Avancar();
            cancelar.Click += (s, e) => Close();

            centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 6) };
            Controls.Add(centro);
            // Docking follows reverse z-order, so the Fill panel must be in front to be laid out
            // last, between the top and bottom panels instead of under them.
            centro.BringToFront();
            AcceptButton = avancar;

            FormClosing += (s, e) => {
                // Closing is refused outright while work is running, so the engine is never
                // abandoned mid-step.
                if (ocupado) { e.Cancel = true; return; }
                // Confirmation is only asked once the user has left the first screen, the run has
                // not finished and this is not capture mode.
                if (!terminou && !Captura && anteriores.Count > 0
                    && MessageBox.Show(this, "Sair sem desinstalar? Nada foi alterado.", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
                // Closing during the search asks the engine to stop so the pool thread can return.
                if (procurando && Motor != null) Motor.Parar();
            };

            if (inv != null) Mostrar(new TelaInicio(this));
            else
            {
                Mostrar(new TelaProcurando(this));
                // Hooking Shown lets the window paint before the search starts; with no engine the
                // searching screen simply stays.
                if (motor != null) Shown += (s, e) => Procurar();
            }
        }

        // ---------- rodar por baixo sem travar ----------

        private void Procurar()
        {
            procurando = true;
            UseWaitCursor = true;
            List<string> linhas = new List<string>();
            ThreadPool.QueueUserWorkItem(_ => {
                int codigo = -1;
                string falha = null;
                // The callback may run off the UI thread, so the shared list is locked; Procurou
                // only reads it after the worker has queued the callback.
                try { codigo = Motor.Procurar(l => { lock (linhas) linhas.Add(l); }); }
                catch (Exception e) { falha = "não consegui rodar a procura: " + e.Message; }
                // BeginInvoke throws once the form's handle is gone; the error is dropped so the
                // pool thread ends quietly.
                try { BeginInvoke((Action)(() => Procurou(linhas, codigo, falha))); }
                catch { }
            });
        }

        private void Procurou(List<string> linhas, int codigo, string falha)
        {
            procurando = false;
            UseWaitCursor = false;
            // The flags are reset first so a disposed form never keeps a stale wait cursor state.
            if (IsDisposed) return;
            Registro.AppendLine("== Procura (-SoProcurar), código " + codigo);
            // Lines that Leitor.DeMaquina recognises are kept out of the log.
            foreach (string l in linhas) if (!Leitor.DeMaquina(l)) Registro.AppendLine(l);
            Inventario inv = null;
            if (falha == null) {
                try { inv = Inventario.Ler(linhas, codigo); }
                catch (FalhaDeInstalacao e) { falha = e.Message; }
            }
            // On failure an empty Inventario is made so GravarRegistro has paths to use; in
            // simulation it borrows Sim's data and backup folders so the log stays inside the test
            // tree.
            if (falha != null) {
                Inv = new Inventario();
                if (Motor.Sim != null) { Inv.Dados = Motor.Sim.Dados; Inv.PastaBackup = Motor.Sim.PastaBackup; }
                E.PastaBackup = Inv.PastaBackup;
                Passos = new List<Passo>();
                GravarRegistro();
                Terminou("Não consegui ver o que está instalado.", falha, true,
                    "Nada foi alterado. Feche esta janela e abra o desinstalador de novo; se não der, envie o registro ao suporte da YANDÉ.");
                return;
            }
            Inv = inv;
            E.PastaBackup = inv.PastaBackup;
            inv.LivreNoDisco = Inventario.Livre(inv.PastaBackup);
            // When nothing is installed the wizard jumps straight to the final screen with Nada
            // set and marks itself finished.
            if (inv.Nada) {
                Nada = true;
                GravarRegistro();
                terminou = true;
                Mostrar(new TelaFim(this));
                return;
            }
            Mostrar(new TelaInicio(this));
        }

        internal void Rodar(TelaProgresso tela)
        {
            // Disables back, cancel and advance for the whole run.
            Ocupado(true);
            Leitor leitor = new Leitor(Passos);
            Escolhas e = E;
            Registro.AppendLine("");
            Registro.AppendLine("== Desinstalar: " + (e.ApagarDados ? "apagando os dados (cópia em " + e.DestinoDaCopia + ")" : "mantendo os dados") + ", carimbo " + e.Carimbo);
            // A background thread does not keep the process alive if the window goes away.
            new Thread(() => {
                int codigo = -1;
                string falha = null;
                try {
                    // Each line is posted to the UI thread, so Registro, the Leitor and the screen
                    // are only touched there, in the order the engine wrote them.
                    codigo = Motor.Desinstalar(e, l => {
                        try {
                            BeginInvoke((Action)(() => {
                                if (!Leitor.DeMaquina(l)) { Registro.AppendLine(l); tela.Anexar(l); }
                                leitor.Linha(l);
                                tela.Atualizar();
                            }));
                        } catch { }
                    });
                } catch (Exception ex) { falha = "não consegui rodar o desinstalador: " + ex.Message; }
                // Posted from the same thread after every line callback, so the Leitor has seen
                // all lines before Terminar runs.
                try { BeginInvoke((Action)(() => Rodou(leitor, codigo, falha))); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void Rodou(Leitor leitor, int codigo, string falha)
        {
            // An exception from the engine is fed to the Leitor as a stop line, so it is reported
            // like an engine-side stop.
            if (falha != null) leitor.Linha("PAROU: " + falha);
            leitor.Terminar(codigo);
            Registro.AppendLine("");
            Registro.AppendLine("== O que a tela entendeu");
            Registro.Append(leitor.Relatorio(codigo));

            Removidos = leitor.Removidos;
            CopiaFeita = leitor.CopiaFeita;
            CopiaEm = leitor.CopiaEm;
            Renomeados = leitor.Renomeados;
            Pendentes = leitor.Pendentes;
            Ficou = leitor.Ficou;
            // A run counts as nothing-to-do only if the Leitor saw nothing and reported no error.
            Nada = leitor.Nada && leitor.Erro == null;
            GravarRegistro();

            string detalhe = null, oQueFazer = null;
            if (leitor.Erro != null)
            {
                // A failed backup copy is recognised by the error text beginning with "A cópia".
                bool falhouACopia = leitor.Erro.StartsWith("A cópia");
                // The detail shown prefers the engine's stop reason, then the list of items not
                // removed, then a pointer to the log.
                if (leitor.Parou) detalhe = "Mensagem do desinstalador: " + leitor.Motivo;
                else if (leitor.NaoRemovidos.Count > 0)
                    detalhe = "NÃO removido: " + string.Join("; ", leitor.NaoRemovidos.ToArray()) + ". O desinstalador ficou em " + Inv.Norlatia + " para rodar de novo.";
                else detalhe = "Veja o registro: o desinstalador não disse que terminou.";
                oQueFazer = falhouACopia ? "Libere espaço no disco (ou escolha outra pasta para a cópia, como um pendrive) e abra o desinstalador de novo. Se não der, envie o registro ao suporte da YANDÉ."
                    : (leitor.NaoRemovidos.Count > 0 ? "Feche os programas da YANDÉ (ou reinicie o computador) e rode o desinstalador de novo: menu Iniciar › NORLATIA › Desinstalar NORLATIA Commerce."
                    : "Confira o motivo acima e abra o desinstalador de novo. Se não der, envie o registro ao suporte da YANDÉ.");
            }
            // A null leitor.Erro reaches the final screen as a success.
            Terminou(leitor.Erro, detalhe, leitor.NadaApagado, oQueFazer);
        }

        internal void GravarRegistro()
        {
            try
            {
                // Log folder choice: the "instalador" subfolder of the data folder if that exists,
                // else an existing backup folder, else the temp folder.
                string pasta = Directory.Exists(Inv.Dados) ? Path.Combine(Inv.Dados, "instalador")
                    : (!string.IsNullOrEmpty(E.PastaBackup) && Directory.Exists(E.PastaBackup) ? E.PastaBackup : Path.GetTempPath());
                // In simulation, a log path outside Sim.Raiz is sent to the temp folder instead.
                if (Motor != null && Motor.Sim != null && !Path.GetFullPath(pasta).StartsWith(Path.GetFullPath(Motor.Sim.Raiz), StringComparison.OrdinalIgnoreCase)) pasta = Path.GetTempPath();
                Directory.CreateDirectory(pasta);
                string arquivo = Path.Combine(pasta, "desinstalar-" + E.Carimbo + ".log");
                // UTF8Encoding(true) writes a byte-order mark; the file name uses Escolhas'
                // Carimbo, so reruns with the same value overwrite it.
                File.WriteAllText(arquivo, "NORLATIA - desinstalador grafico " + versao + " - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "\r\n" + Registro.ToString(), new UTF8Encoding(true));
                ArquivoDoRegistro = arquivo;
            }
            catch { ArquivoDoRegistro = null; }
        }

        // ---------- telas ----------

        internal Tela Atual { get { return atual; } }
        internal void Continuar() { Avancar(); }

        internal void Ir(Tela t)
        {
            // Pushing the current screen lets Voltar return to it.
            anteriores.Push(atual);
            Mostrar(t);
        }

        internal void Mostrar(Tela t)
        {
            centro.Controls.Clear();
            atual = t;
            centro.Controls.Add(t);
            titulo.Text = t.Titulo;
            sub.Text = t.Subtitulo;
            avancar.Text = t.TextoDoAvancar;
            // Back is hidden on the final and progress screens; cancel is hidden on the final
            // screen and disabled while progress runs.
            bool ultima = t is TelaFim, durante = t is TelaProgresso;
            voltar.Visible = !ultima && !durante;
            voltar.Enabled = anteriores.Count > 0;
            cancelar.Visible = !ultima;
            cancelar.Enabled = !durante;
            AtualizarBotoes();
            // Entrar runs after the buttons are set, so a screen can still change them through
            // AtualizarBotoes.
            t.Entrar();
        }

        internal void AtualizarBotoes()
        {
            // Advance stays off while busy and always on the progress screen; the final screen is
            // reached through Terminou.
            if (atual != null) avancar.Enabled = !ocupado && !(atual is TelaProgresso) && atual.PodeAvancar;
        }

        private Tela Proxima(Tela t)
        {
            // The confirmation screen is only inserted when data is to be deleted; unknown screens
            // get null, which Avancar treats as close.
            if (t is TelaInicio) return E.ApagarDados ? (Tela)new TelaConfirmacao(this) : new TelaResumo(this);
            if (t is TelaConfirmacao) return new TelaResumo(this);
            if (t is TelaResumo) return new TelaProgresso(this);
            if (t is TelaProgresso) return new TelaFim(this);
            return null;
        }

        private void Avancar()
        {
            // On the final screen advance closes; terminou is set first so FormClosing skips its
            // question.
            if (atual is TelaFim)
            {
                terminou = true;
                Close();
                return;
            }
            if (!atual.PodeAvancar) return;
            string problema = atual.Validar();
            if (problema != null)
            {
                MessageBox.Show(this, problema, "Confira", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // The summary is the last stop before removal starts, so it alone asks for explicit
            // confirmation.
            if (atual is TelaResumo && !RespostaAutomatica
                && !DialogoTemCerteza.Perguntar(this, this))
                return;
            Tela proxima = Proxima(atual);
            if (proxima == null) { Close(); return; }
            anteriores.Push(atual);
            Mostrar(proxima);
        }

        private void Voltar()
        {
            // Ignored while busy, so no screen can be popped during a run.
            if (anteriores.Count > 0 && !ocupado) Mostrar(anteriores.Pop());
        }

        internal void Ocupado(bool sim)
        {
            ocupado = sim;
            voltar.Enabled = !sim;
            cancelar.Enabled = !sim;
            AtualizarBotoes();
        }

        internal void Terminou(string erro, string detalhe, bool nadaApagado, string oQueFazer)
        {
            Erro = erro;
            ErroDetalhe = detalhe;
            NadaApagado = nadaApagado;
            OQueFazer = oQueFazer;
            terminou = true;
            Ocupado(false);
            // History is dropped so nothing can lead back into an already-finished wizard.
            anteriores.Clear();
            Mostrar(new TelaFim(this));
        }
    }

    public sealed class OpcoesDoDesinstalador
    {
        public string Capturas, Simular, Ler, Procura, Pareamento, Roteiro, SimAberto;
        /// <summary>
        /// Defaults used by the simulation switches when they are not given.
        /// </summary>
        public string SimServico = "ausente", SimRegras = "ausentes";
        public bool SemTela, Apagar, Temporario;
        public int Codigo;

        public static OpcoesDoDesinstalador Interpretar(string[] args)
        {
            OpcoesDoDesinstalador o = new OpcoesDoDesinstalador();
            foreach (string a in args)
            {
                // Prefix matching ignores case, and each Substring length equals the prefix
                // length, e.g. "/capturas:" is 10 characters.
                Func<string, bool> casa = p => a.StartsWith(p, StringComparison.OrdinalIgnoreCase);
                // Path switches are resolved against the current directory.
                if (casa("/capturas:")) o.Capturas = Path.GetFullPath(a.Substring(10));
                else if (casa("/simular:")) o.Simular = Path.GetFullPath(a.Substring(9));
                else if (casa("/ler:")) o.Ler = Path.GetFullPath(a.Substring(5));
                else if (casa("/procura:")) o.Procura = Path.GetFullPath(a.Substring(9));
                else if (casa("/roteiro:")) o.Roteiro = Path.GetFullPath(a.Substring(9));
                else if (casa("/codigo:")) o.Codigo = int.Parse(a.Substring(8));
                else if (casa("/pareamento:")) o.Pareamento = a.Substring(12);
                else if (casa("/simservico:")) o.SimServico = a.Substring(12);
                else if (casa("/simregras:")) o.SimRegras = a.Substring(11);
                else if (casa("/simaberto:")) o.SimAberto = a.Substring(11);
                else if (a.Equals("/semtela", StringComparison.OrdinalIgnoreCase)) o.SemTela = true;
                else if (a.Equals("/apagar", StringComparison.OrdinalIgnoreCase)) o.Apagar = true;
                else if (a.Equals("/temporario", StringComparison.OrdinalIgnoreCase)) o.Temporario = true;
                else throw new FalhaDeInstalacao("Opção desconhecida: " + a);
            }
            // Dependencies are checked only after every argument is read, so switch order does not
            // matter.
            if (o.SemTela && o.Simular == null) throw new FalhaDeInstalacao("/semtela só funciona junto de /simular.");
            if (o.Roteiro != null && o.Simular == null) throw new FalhaDeInstalacao("/roteiro só funciona junto de /simular.");
            if (o.Ler != null && o.Procura == null) throw new FalhaDeInstalacao("/ler precisa de /procura.");
            return o;
        }
    }
}
