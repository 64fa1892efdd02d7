/*
 * Runs the support launcher. Programa.Main parses the command line into Opcoes and may only save
 * captures and exit. Otherwise it holds a session-local named mutex so that one instance runs per
 * mode, builds a Contexto and tries to bind it to a store server. In maintenance mode a
 * maintenance window comes first: its buttons either start the communication repair tool or ask to
 * call support. If there is no connection, the user must accept a fallback dialog before
 * Contexto.Chamar runs the Atendimento. Faixa, JanelaAviso and JanelaFim are the on-screen strip,
 * the near-expiry warning and the end notice used during a session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Norlatia.Suporte
{
    /// <summary>
    /// A borderless, topmost, taskbar-less strip 46 px tall across the primary screen. When built
    /// with comoBarra it reserves that band as a top-edge shell app bar once shown. A close started
    /// by the user is cancelled and reported through TentouFechar. Any other close releases the
    /// band.
    /// </summary>
    public sealed class Faixa : Form
    {
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int left, top, right, bottom; }
        /// <summary>
        /// Field order and types must match the shell's APPBARDATA layout, because the struct is
        /// passed by reference to SHAppBarMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA { public int cbSize; public IntPtr hWnd; public uint uCallbackMessage; public uint uEdge; public RECT rc; public IntPtr lParam; }
        [DllImport("shell32.dll")] static extern UIntPtr SHAppBarMessage(uint msg, ref APPBARDATA d);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int w, int hh, uint flags);

        public readonly Botao Encerrar;
        private readonly Label texto;
        private readonly Label restam;
        /// <summary>
        /// Set right after the registration message, so Desregistrar sends the removal message only
        /// when a registration was attempted, and at most once.
        /// </summary>
        private bool barraRegistrada;
        private readonly bool comoBarra;
        /// <summary>
        /// Raised in place of closing when the user tries to close the strip. The form itself stays
        /// open.
        /// </summary>
        public event EventHandler TentouFechar;

        public Faixa(bool comoBarra)
            : base()
        {
            this.comoBarra = comoBarra;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Estilo.Faixa;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            Text = "SUPORTE TORMENIA CONECTADO";
            Rectangle tela = Screen.PrimaryScreen.Bounds;
            // 46 is also the band height reserved in Registrar, so the two values must change
            // together.
            SetBounds(tela.Left, tela.Top, tela.Width, 46);

            texto = new Label { AutoSize = true, ForeColor = Color.White, Font = Estilo.Fonte(15, true), BackColor = Color.Transparent, Top = 13, Left = 16 };
            // Fixed height with centred text. Atualizar sets its width from the measured countdown
            // text, and OnPaint draws a translucent rounded background under its bounds.
            restam = new Label { AutoSize = false, ForeColor = Color.White, Font = Estilo.Fonte(15, true), TextAlign = ContentAlignment.MiddleCenter, Height = 30, BackColor = Color.Transparent };
            Encerrar = new Botao("Encerrar agora", TipoDeBotao.NaFaixa) { Px = 15 };
            Controls.Add(texto);
            Controls.Add(restam);
            Controls.Add(Encerrar);
        }

        protected override CreateParams CreateParams
        {
            // Adds extended style bit 0x80 to the parameters read when the window handle is
            // created. Changing it later would not affect a handle that already exists.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00000080; return p; }
        }

        public string TextoAtual { get { return texto.Text; } }

        /// <summary>
        /// Rebuilds the strip's layout on every call: the sentence after the icon slot, the
        /// countdown box 14 px to the right of the sentence, and Encerrar right-aligned 16 px from
        /// the edge. It then repaints, because OnPaint depends on the new box position.
        /// </summary>
        public void Atualizar(string tecnico, string chamadoNum, DateTime desde, int restamMin)
        {
            string frase = "SUPORTE TORMENIA CONECTADO · " + tecnico + " · chamado nº " + chamadoNum +
                " · desde " + desde.ToString("HH:mm");
            // Skips the assignment when the sentence has not changed, for example when only the
            // minutes left differ between calls.
            if (texto.Text != frase)
            {
                texto.Text = frase;
            }
            // Leaves 28 px after the 16 px margin for the 24 px icon glyph that OnPaint draws at
            // x=16.
            texto.Left = 16 + 28;
            // Centres the label vertically. For example, Height 46 and a preferred height of 26
            // give Top 10.
            texto.Top = (Height - texto.PreferredHeight) / 2;
            string contagem = "Restam " + restamMin + " min";
            restam.Text = contagem;
            // Measures with a new font of the same size and weight as restam's, then adds 14 px of
            // padding: text 100 px wide gives a box 114 px wide. The font is disposed after
            // measuring.
            using (Font f = Estilo.Fonte(15, true))
            {
                Size caixa = TextRenderer.MeasureText(contagem, f);
                restam.SetBounds(texto.Right + 14, (Height - 30) / 2, caixa.Width + 14, 30);
            }

            Size ap = Encerrar.Natural();
            // Right-aligns the button. With Width 1920 and a button 150 px wide, x is 1920-16-150
            // = 1754.
            Encerrar.SetBounds(Width - 16 - ap.Width, (Height - ap.Height) / 2, ap.Width, ap.Height);
            Invalidate();
        }

        /// <summary>
        /// Paints what no control holds: the icon glyph in the slot at x=16, a translucent white
        /// rounded rectangle under restam's current bounds, and a 1 px dark line along the bottom
        /// edge.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Estilo.Qualidade(g);
            using (Font f = Estilo.Icones(18))
            {
                TextRenderer.DrawText(g, "\uE7F6", f, new Rectangle(16, 0, 24, Height), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            {
                Rectangle r = restam.Bounds;
                // One pixel is taken off the width and height so the path's right and bottom edges
                // stay inside the label's rectangle.
                using (GraphicsPath p = Estilo.Arredondado(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 6))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(38, 255, 255, 255)))
                {
                    g.FillPath(b, p);
                }
                using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                {
                    g.FillRectangle(b, 0, Height - 1, Width, 1);
                }
            }
        }

        /// <summary>
        /// Registration waits until the first show, when the handle exists and the initial bounds
        /// are set.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (comoBarra)
            {
                Registrar();
            }
        }

        /// <summary>
        /// Only closes started by the user are vetoed. Closes from code, shutdown or application
        /// exit fall through, free the app-bar band and proceed normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                EventHandler h = TentouFechar;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
                return;
            }
            Desregistrar();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Frees the reserved band without closing the strip. Calls after the first do nothing,
        /// because Desregistrar checks barraRegistrada.
        /// </summary>
        public void Soltar()
        {
            Desregistrar();
        }

        /// <summary>
        /// Registers the window as an app bar and asks the shell for a top-edge band as wide as the
        /// screen and 46 px tall. It then fixes the band's height from the top the shell proposes
        /// and moves the form into it. Exceptions are swallowed, which leaves a plain topmost
        /// window.
        /// </summary>
        private void Registrar()
        {
            try
            {
                APPBARDATA d = new APPBARDATA();
                d.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                d.hWnd = Handle;
                SHAppBarMessage(0, ref d);
                barraRegistrada = true;
                Rectangle tela = Screen.PrimaryScreen.Bounds;
                d.uEdge = 1;
                d.rc.left = tela.Left;
                d.rc.top = tela.Top;
                d.rc.right = tela.Right;
                d.rc.bottom = tela.Top + 46;
                SHAppBarMessage(2, ref d);
                // The query may move rc.top, for example below another bar. If it returns 40,
                // bottom becomes 86 so the band stays 46 px tall.
                d.rc.bottom = d.rc.top + 46;
                SHAppBarMessage(3, ref d);
                SetBounds(d.rc.left, d.rc.top, d.rc.right - d.rc.left, 46);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag is cleared before the call, so a failing removal is not retried.
        /// </summary>
        private void Desregistrar()
        {
            if (!barraRegistrada)
            {
                return;
            }
            barraRegistrada = false;
            try
            {
                APPBARDATA d = new APPBARDATA();
                d.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                d.hWnd = Handle;
                SHAppBarMessage(1, ref d);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts the window back at the top of the topmost z-order without moving, resizing or
        /// activating it: the flags keep its position, size and focus. Failures are swallowed.
        /// </summary>
        public void PorCima()
        {
            try
            {
                IntPtr acima = new IntPtr(-1);
                SetWindowPos(Handle, acima, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Warning shown before the time limit. It offers to end now or to authorise another limiteMin
    /// minutes, and the owner wires both buttons. avisoMin is used only in the title.
    /// </summary>
    public sealed class JanelaAviso : JanelaNorlatia
    {
        public readonly Botao Encerrar;
        public readonly Botao Renovar;
        private readonly TextoRico texto;

        public JanelaAviso(int avisoMin, int limiteMin)
            : base("Faltam " + avisoMin + " minutos", 430, false)
        {
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            CorDaBarra = Estilo.BarraAviso;
            Contorno = 3;
            ShowInTaskbar = false;
            texto = new TextoRico("") { Px = 13, Entrelinha = 1.45f, Left = 14, Top = 14, Width = 396 };
            Encerrar = new Botao("Encerrar", TipoDeBotao.Normal);
            // A limit of exactly 60 reads "1 hora". Any other value is shown in minutes, for
            // example 30 gives "Autorizar mais 30 minutos".
            Renovar = new Botao("Autorizar mais " + (limiteMin == 60 ? "1 hora" : limiteMin + " minutos"), TipoDeBotao.Primario);
            Corpo.Controls.Add(texto);
            Corpo.Controls.Add(Encerrar);
            Corpo.Controls.Add(Renovar);
        }

        /// <summary>
        /// Fills in the end time and fits the text height to 396 px. Both buttons sit on one row
        /// under the text, Renovar ending at x=410 and Encerrar 8 px to its left. Encaixar is
        /// called with Renovar and a 20 px margin. The window is then placed 40 px from the right
        /// and 70 px above the bottom of the working area; it uses Width and Height, so it is
        /// computed last.
        /// </summary>
        public void Mostrar(DateTime terminaAs)
        {
            texto.Text = "A sessão termina às " + terminaAs.ToString("HH:mm") +
                ". Para continuar, a loja autoriza de novo.";
            texto.Height = texto.AlturaPara(396);
            Size ar = Renovar.Natural();
            Size ae = Encerrar.Natural();
            Renovar.SetBounds(410 - ar.Width, texto.Bottom + 10, ar.Width, ar.Height);
            Encerrar.SetBounds(Renovar.Left - 8 - ae.Width, texto.Bottom + 10, ae.Width, ae.Height);
            Encaixar(Renovar, 20);
            Rectangle a = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(a.Right - 40 - Width, a.Bottom - 70 - Height);
        }
    }

    /// <summary>
    /// End-of-session notice with the end time, an optional reason line (null becomes empty) in the
    /// muted colour, and a Fechar button at the bottom right. The content is fixed, so the layout
    /// is done once in the constructor.
    /// </summary>
    public sealed class JanelaFim : JanelaNorlatia
    {
        public readonly Botao Fechar;
        private readonly TextoRico texto;
        private readonly TextoRico detalhe;

        public JanelaFim(DateTime quando, string motivo)
            : base("Suporte TORMENIA", 520, true)
        {
            TopMost = true;
            texto = new TextoRico("**Suporte encerrado às " + quando.ToString("HH:mm") + ". Acesso desfeito.**")
            {
                Px = 16, Left = 22, Top = 22, Width = 476
            };
            detalhe = new TextoRico(motivo ?? "") { Px = 12.5f, Cor = Estilo.Sub, Left = 22, Width = 476 };
            Fechar = new Botao("Fechar", TipoDeBotao.Primario);
            Corpo.Controls.Add(texto);
            Corpo.Controls.Add(detalhe);
            Corpo.Controls.Add(Fechar);
            texto.Height = texto.AlturaPara(476);
            // The reason is placed 8 px below the main text, so the main text's height must be
            // measured first.
            detalhe.Top = texto.Bottom + 8;
            detalhe.Height = detalhe.AlturaPara(476);
            Size a = Fechar.Natural();
            Fechar.SetBounds(498 - a.Width, detalhe.Bottom + 14, a.Width, a.Height);
            Encaixar(Fechar, 22);
        }
    }

    /// <summary>
    /// Command-line options filled by Ler. A null field means the option was not given.
    /// </summary>
    public sealed class Opcoes
    {
        public bool Manutencao;
        public bool Chamar;
        public string Origem = "manutencao";
        public string Quem;
        public string Perfil;
        public string Computador;
        public string Loja;
        public string Motivo;
        public string Capturas;
        public string Simular;
        public string RustDesk;
        /// <summary>
        /// Left at 1 unless /escala is given. Ler treats any other value as use of a test-only
        /// option.
        /// </summary>
        public double Escala = 1;
        public bool SemAssinatura;
        public string Componente;
        public string Servidor;
        public string ServidorSha;
        public string Abertura;
        public string ChamadoId;
        public string Bilhete;
        public string Tipo;
        public bool Automatico;

        /// <summary>
        /// Matches each argument case-insensitively. Flags must match in full; a valued option
        /// matches by prefix and takes the rest as its value, so /LOJA:Centro sets Loja to
        /// "Centro". Unknown arguments, invalid values and test-only options used without /simular
        /// throw FalhaDoSuporte. A repeated option overwrites the earlier value.
        /// </summary>
        public static Opcoes Ler(string[] args)
        {
            Opcoes o = new Opcoes();
            foreach (string a in args)
            {
                if (Eh(a, "/manutencao"))
                {
                    o.Manutencao = true;
                }
                else if (Eh(a, "/chamar"))
                {
                    o.Chamar = true;
                }
                else if (Eh(a, "/semassinatura"))
                {
                    o.SemAssinatura = true;
                }
                else if (Eh(a, "/automatico"))
                {
                    o.Automatico = true;
                }
                else if (Valor(a, "/quem:") != null)
                {
                    o.Quem = Valor(a, "/quem:");
                }
                else if (Valor(a, "/perfil:") != null)
                {
                    o.Perfil = Valor(a, "/perfil:");
                }
                else if (Valor(a, "/computador:") != null)
                {
                    o.Computador = Valor(a, "/computador:");
                }
                else if (Valor(a, "/loja:") != null)
                {
                    o.Loja = Valor(a, "/loja:");
                }
                else if (Valor(a, "/origem:") != null)
                {
                    string origem = Valor(a, "/origem:").ToLowerInvariant();
                    // Only these three origins are accepted, compared after lowercasing. Without
                    // /origem the value stays "manutencao".
                    if (origem != "pdv" && origem != "retaguarda" && origem != "manutencao")
                    {
                        throw new FalhaDoSuporte("Origem desconhecida: " + origem);
                    }
                    o.Origem = origem;
                }
                else if (Valor(a, "/motivo:") != null)
                {
                    o.Motivo = Valor(a, "/motivo:");
                }
                else if (Valor(a, "/servidor-sha256:") != null)
                {
                    o.ServidorSha = Valor(a, "/servidor-sha256:").ToLowerInvariant();
                }
                else if (Valor(a, "/servidor:") != null)
                {
                    o.Servidor = Valor(a, "/servidor:");
                }
                else if (Valor(a, "/abertura:") != null)
                {
                    o.Abertura = Valor(a, "/abertura:");
                }
                else if (Valor(a, "/chamado-id:") != null)
                {
                    o.ChamadoId = Valor(a, "/chamado-id:").ToLowerInvariant();
                }
                else if (Valor(a, "/bilhete:") != null)
                {
                    o.Bilhete = Valor(a, "/bilhete:");
                }
                else if (Valor(a, "/tipo:") != null)
                {
                    // The type must be known to TiposDoProblema.Indice, but it is stored as typed,
                    // not lowercased.
                    if (TiposDoProblema.Indice(Valor(a, "/tipo:")) < 0)
                    {
                        throw new FalhaDoSuporte("Tipo desconhecido: " + Valor(a, "/tipo:"));
                    }
                    o.Tipo = Valor(a, "/tipo:");
                }
                else if (Valor(a, "/capturas:") != null)
                {
                    // Paths are made absolute against the current directory at parse time, so
                    // later directory changes do not affect them.
                    o.Capturas = Path.GetFullPath(Valor(a, "/capturas:"));
                }
                else if (Valor(a, "/simular:") != null)
                {
                    o.Simular = Path.GetFullPath(Valor(a, "/simular:"));
                }
                else if (Valor(a, "/rustdesk:") != null)
                {
                    o.RustDesk = Path.GetFullPath(Valor(a, "/rustdesk:"));
                }
                else if (Valor(a, "/componente:") != null)
                {
                    o.Componente = Path.GetFullPath(Valor(a, "/componente:"));
                }
                else if (Valor(a, "/escala:") != null)
                {
                    double e;
                    // Invariant culture makes "2.5" parse the same on every locale. Values below 1
                    // or above 10000, such as "0.5", are rejected.
                    if (!double.TryParse(Valor(a, "/escala:"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out e) || e < 1 || e > 10000)
                    {
                        throw new FalhaDoSuporte("/escala precisa de um número de 1 a 10000.");
                    }
                    o.Escala = e;
                }
                else
                {
                    throw new FalhaDoSuporte("Opção desconhecida: " + a);
                }
            }
            // Test-only options require /simular. Because Escala is compared with 1, /escala:1 on
            // its own passes.
            if (o.Simular == null && (o.RustDesk != null || o.SemAssinatura || o.Escala != 1
                || o.Automatico || o.Componente != null || o.Motivo != null || o.Tipo != null))
            {
                throw new FalhaDoSuporte("/rustdesk, /semassinatura, /escala, /automatico, /motivo, /tipo e /componente só funcionam junto de /simular.");
            }
            // A /quem: value that is only whitespace counts as not given.
            if (o.Quem != null && o.Quem.Trim().Length == 0)
            {
                o.Quem = null;
            }
            return o;
        }

        private static bool Eh(string a, string nome)
        {
            return string.Equals(a, nome, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when the prefix does not match. An argument equal to the prefix, such as
        /// "/loja:", returns "", so that option is set to an empty value.
        /// </summary>
        private static string Valor(string a, string prefixo)
        {
            if (!a.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return a.Substring(prefixo.Length);
        }
    }

    public static class Programa
    {
        /// <summary>
        /// Exit codes: 2 for invalid options, 1 for a failed capture, 3 when another instance holds
        /// the mutex, and 0 otherwise.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            Opcoes op;
            try
            {
                op = Opcoes.Ler(args);
            }
            catch (FalhaDoSuporte e)
            {
                MessageBox.Show(e.Message, "TORMENIA Suporte", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Capture mode runs before the mutex is taken, so it works while an instance is open.
            // Errors go to standard error.
            if (op.Capturas != null)
            {
                try
                {
                    Capturas.Gravar(op.Capturas);
                    return 0;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    return 1;
                }
            }

            bool criada;
            // With /simular, a suffix derived from the lowercased folder path gives each simulated
            // folder its own mutex, separate from the real one.
            Mutex instanciaUnica = new Mutex(true, "Local\\NORLATIA-Suporte" + (op.Simular != null ? "-teste-" + Math.Abs(op.Simular.ToLowerInvariant().GetHashCode()) : ""), out criada);
            if (!criada)
            {
                MessageBox.Show("O suporte TORMENIA já está aberto neste computador.", "TORMENIA Suporte", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 3;
            }
            try
            {
                // /componente replaces the executable's folder as the base for Lugares.
                string pasta = op.Componente ?? Path.GetDirectoryName(Application.ExecutablePath);
                Lugares lugares = op.Simular != null
                    ? Lugares.DeTeste(pasta, op.Simular)
                    : Lugares.Reais(pasta);
                Contexto contexto = new Contexto { Op = op, Lugares = lugares };
                // Connects before any window opens, so Ligacao and MotivoLocal are set when the
                // maintenance flow decides whether a fallback is needed.
                contexto.LigarAoServidor();

                // Maintenance without /chamar shows the maintenance window first. With /chamar it
                // goes straight to Chamar.
                if (op.Manutencao && !op.Chamar)
                {
                    bool chamar = false;
                    JanelaManutencao j = new JanelaManutencao();
                    j.Corrigir.Clicou += delegate(object s, EventArgs e) { contexto.CorrigirComunicacao(j); };
                    j.Chamar.Clicou += delegate(object s, EventArgs e) { chamar = true; j.Close(); };
                    if (op.Automatico && op.Simular != null)
                    {
                        // In an automated simulation the window closes right after it is shown, as
                        // if Chamar had been clicked. BeginInvoke runs this after the Shown
                        // handler returns.
                        j.Shown += delegate
                        {
                            j.BeginInvoke(new Action(delegate { chamar = true; j.Close(); }));
                        };
                    }
                    Application.Run(j);
                    j.Dispose();
                    // Calling without a connection needs the user to accept the fallback dialog.
                    // Declining ends with exit code 0 and no call.
                    if (chamar && contexto.Ligacao == null && !contexto.SeguirSemServidor())
                    {
                        return 0;
                    }
                    if (chamar)
                    {
                        contexto.Chamar();
                    }
                    return 0;
                }
                contexto.Chamar();
                return 0;
            }
            finally
            {
                // The mutex was created as owned by this thread, so it is released here on the
                // same thread before being disposed.
                instanciaUnica.ReleaseMutex();
                instanciaUnica.Dispose();
            }
        }
    }

    /// <summary>
    /// Shared state of one launch: options, paths, the server connection and the local reason code
    /// for lacking one.
    /// </summary>
    public sealed class Contexto
    {
        public Opcoes Op;
        public Lugares Lugares;
        public LigacaoDoChamado Ligacao;
        public string MotivoLocal;
        public DateTime? AbertoNoServidorEm;

        /// <summary>
        /// Tries three sources in order. First, a valid ticket id plus a valid bilhete binds to an
        /// existing ticket. Next, a valid /abertura bilhete opens one. Last, in maintenance without
        /// /servidor, the saved local server file is used. Any exception leaves Ligacao null, and
        /// MotivoLocal then records why. For example, /servidor with a malformed /bilhete gives
        /// "servidor_ou_bilhete_fora_do_formato".
        /// </summary>
        public void LigarAoServidor()
        {
            try
            {
                ServidorDaLoja servidor = ServidorDaLoja.Criar(Op.Servidor, Op.ServidorSha);
                if (servidor != null && Op.ChamadoId != null && ServidorDaLoja.UUID.IsMatch(Op.ChamadoId)
                    && Op.Bilhete != null && ServidorDaLoja.BILHETE.IsMatch(Op.Bilhete))
                {
                    Ligacao = new LigacaoDoChamado(servidor, Op.ChamadoId, Op.Bilhete);
                }
                else if (servidor != null && Op.Abertura != null && ServidorDaLoja.BILHETE.IsMatch(Op.Abertura))
                {
                    Ligacao = new LigacaoDoChamado(servidor, Op.Abertura, false);
                }
                else if (Op.Manutencao && Op.Servidor == null)
                {
                    ServidorDaLoja salvo = ServidorDaLoja.DoArquivoLocal(Lugares.ServidorLocal);
                    if (salvo != null)
                    {
                        Ligacao = new LigacaoDoChamado(salvo, null, true);
                    }
                }
            }
            catch
            {
                Ligacao = null;
            }
            if (Ligacao == null)
            {
                if (Op.Manutencao && Op.Servidor == null)
                {
                    // Tells a saved server file that exists but gave no usable server apart from
                    // no file at all.
                    MotivoLocal = File.Exists(Lugares.ServidorLocal) ? "servidor_local_invalido" : "sem_servidor_configurado";
                }
                else if (Op.Servidor == null && Op.Abertura == null && Op.ChamadoId == null)
                {
                    MotivoLocal = "sem_bilhete";
                }
                else
                {
                    MotivoLocal = "servidor_ou_bilhete_fora_do_formato";
                }
            }
        }

        /// <summary>
        /// Null while the connection is active. An inactive connection gives its own reason, or
        /// "sem_resposta" if it has none. With no connection it gives MotivoLocal.
        /// </summary>
        public string MotivoAtual
        {
            get
            {
                if (Ligacao != null)
                {
                    return Ligacao.Ativa ? null : (Ligacao.MotivoLocal ?? "sem_resposta");
                }
                return MotivoLocal;
            }
        }

        /// <summary>
        /// Reads the contact from suporte.json, ignoring any failure (the contact is then null),
        /// and shows the fallback dialog. It returns true only when Seguir was chosen, and records
        /// the choice either way. In an automated simulation it writes the dialog text to
        /// aviso-atalho.txt and continues unless suporte-comandos.txt contains "aviso-voltar".
        /// </summary>
        public bool SeguirSemServidor()
        {
            string contato = null;
            try
            {
                contato = Configuracao.Ler(Path.Combine(Lugares.Componente, "suporte.json")).Contato;
            }
            catch
            {
            }
            bool seguir = false;
            using (JanelaAtalhoSemServidor janela = new JanelaAtalhoSemServidor(contato))
            {
                janela.Fechar.Clicou += delegate { janela.Close(); };
                janela.Seguir.Clicou += delegate { seguir = true; janela.Close(); };
                if (Op.Automatico && Op.Simular != null)
                {
                    janela.Shown += delegate
                    {
                        janela.BeginInvoke(new Action(delegate
                        {
                            try { File.WriteAllText(Path.Combine(Op.Simular, "aviso-atalho.txt"), janela.Texto); } catch { }
                            string sinais = Path.Combine(Op.Simular, "suporte-comandos.txt");
                            bool voltou = false;
                            try { voltou = File.Exists(sinais) && File.ReadAllText(sinais).Contains("aviso-voltar"); } catch { }
                            seguir = !voltou;
                            janela.Close();
                        }));
                    };
                }
                Application.Run(janela);
            }
            RegistrarAtalho(seguir ? "seguiu_so_com_o_codigo" : "voltou");
            return seguir;
        }

        /// <summary>
        /// Appends one record in fixed key order. The timestamp is local time with milliseconds and
        /// UTC offset, formatted with the invariant culture. A failure while recording is swallowed
        /// so it cannot stop the flow.
        /// </summary>
        private void RegistrarAtalho(string escolha)
        {
            try
            {
                RegistroDeSessoes registro = RegistroDeSessoes.Escolher(Lugares.RegistroProtegido, Lugares.RegistroDoUsuario);
                List<KeyValuePair<string, object>> pares = new List<KeyValuePair<string, object>>();
                Action<string, object> dado = delegate(string k, object v) { pares.Add(new KeyValuePair<string, object>(k, v)); };
                dado("registro", 1);
                dado("evento", "atalho_sem_servidor");
                dado("quando", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture));
                dado("origem", Op.Origem);
                dado("usuario_windows", Environment.UserDomainName + "\\" + Environment.UserName);
                dado("computador", Environment.MachineName);
                dado("modo", "local");
                dado("motivo_local", MotivoLocal);
                dado("escolha", escolha);
                registro.Acrescentar(DateTime.Now, pares);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Warns when the maintenance tool is missing. In a simulation it writes the tool's path to
        /// corrigir-comunicacao.txt instead of starting it. Otherwise it starts the tool with
        /// /corrigir through the shell from the Windows folder, and shows a warning if the start
        /// fails.
        /// </summary>
        public void CorrigirComunicacao(IWin32Window dono)
        {
            if (!File.Exists(Lugares.Manutencao))
            {
                MessageBox.Show(dono, "Não encontrei a TORMENIA Manutenção (" + Lugares.Manutencao + ").", "TORMENIA Manutenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (Op.Simular != null)
            {
                File.WriteAllText(Path.Combine(Op.Simular, "corrigir-comunicacao.txt"), Lugares.Manutencao);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(Lugares.Manutencao, "/corrigir")
                {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                });
            }
            catch (Exception e)
            {
                MessageBox.Show(dono, "A Manutenção não abriu (" + e.Message + ").", "TORMENIA Manutenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs the Atendimento to completion and disposes it, then passes 4000 to Ligacao.Esperar
        /// when a connection exists.
        /// </summary>
        public void Chamar()
        {
            using (Atendimento a = new Atendimento(this, null, null, null, null))
            {
                a.Rodar();
            }
            if (Ligacao != null)
            {
                Ligacao.Esperar(4000);
            }
        }
    }
}
