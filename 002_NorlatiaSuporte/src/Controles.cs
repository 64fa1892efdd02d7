using System;
using System.Drawing;
using System.Windows.Forms;

namespace Norlatia.Suporte
{
    /// <summary>Campo de texto com rótulo em cima e quadro de cantos redondos; o quadro fica verde quando a caixa tem o foco. A dica, se houver,
    /// aparece à direita, na linha do rótulo.</summary>
    public sealed class Campo : Panel
    {
        public readonly TextBox Caixa;
        private readonly string rotulo;
        public bool SoLeitura;
        public string Dica;

        public Campo(string rotulo, string valor, bool soLeitura, int maximo)
        {
            this.rotulo = rotulo;
            SoLeitura = soLeitura;
            BackColor = Color.White;
            Height = 56;
            // ResizeRedraw repaints the rounded frame at the new size. Double buffering avoids
            // flicker when the frame is redrawn.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            Caixa = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Text = valor ?? "",
                ReadOnly = soLeitura,
                MaxLength = maximo,
                Font = Estilo.Fonte(14, true),
                ForeColor = Estilo.Texto,
                BackColor = Color.White,
                TabStop = !soLeitura
            };
            // The frame's colour is chosen from Caixa.Focused in OnPaint, so a repaint is needed
            // each time the focus comes or goes.
            Caixa.GotFocus += (s, e) => Invalidate();
            Caixa.LostFocus += (s, e) => Invalidate();
            Controls.Add(Caixa);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The null check is needed because setting Height in the constructor triggers layout
            // before Caixa exists. The box sits inside the frame with 11 px on each side: with
            // Width 324 it is 302 wide.
            if (Caixa != null) Caixa.SetBounds(11, 27, Width - 22, 20);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Estilo.Qualidade(g);
            using (Font f = Estilo.Fonte(11, true))
                TextRenderer.DrawText(g, rotulo, f, new Point(0, 0), Estilo.Sub, TextFormatFlags.NoPadding);
            // The hint is drawn right-aligned in the 16 px label band. A null or empty hint draws
            // nothing.
            if (!string.IsNullOrEmpty(Dica))
                using (Font f = Estilo.Fonte(11.5f, false))
                    TextRenderer.DrawText(g, Dica, f, new Rectangle(0, 0, Width, 16), Estilo.BarraAviso,
                        TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The right and bottom edges are one pixel in so the pen stays inside the client area.
            // The top 18 px hold the label row: with Height 56 the frame runs from y=18 to 55.
            using (var quadro = Estilo.Arredondado(new Rectangle(0, 18, Width - 1, Height - 19), 8))
            using (var pena = new Pen(Caixa.Focused ? Estilo.Verde3 : Estilo.Borda))
                g.DrawPath(pena, quadro);
        }
    }

    /// <summary>Lista suspensa para as opções fechadas (o tipo do problema). Não digitável — escolher de uma lista evita texto solto no chamado. Cada
    /// item corresponde a um código de TiposDoProblema.</summary>
    public sealed class CampoLista : Panel
    {
        public readonly ComboBox Lista;
        private readonly string rotulo;

        public CampoLista(string rotulo, string[] itens)
        {
            this.rotulo = rotulo;
            BackColor = Color.White;
            Height = 56;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            Lista = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 22,
                Font = Estilo.Fonte(14, true),
                ForeColor = Estilo.Texto,
                BackColor = Color.White,
                MaxDropDownItems = 8,
                IntegralHeight = false
            };
            Lista.Items.AddRange(itens);
            Lista.DrawItem += Desenhar;
            // The border colour is chosen from Lista.Focused in OnPaint, so a repaint is needed
            // each time the focus comes or goes.
            Lista.GotFocus += (s, e) => Invalidate();
            Lista.LostFocus += (s, e) => Invalidate();
            Controls.Add(Lista);
        }

        /// <summary>O código do item escolhido; null quando ninguém escolheu ainda.</summary>
        public string Codigo
        {
            get
            {
                // The position in the list maps to the code at the same position in
                // TiposDoProblema.Codigos, so the items must keep the order of Codigos. An index
                // outside Codigos returns null, the same as no choice.
                return Lista.SelectedIndex < 0 || Lista.SelectedIndex >= TiposDoProblema.Codigos.Length
                    ? null : TiposDoProblema.Codigos[Lista.SelectedIndex];
            }
            set
            {
                // Null clears the choice (index -1), and the box then draws the placeholder.
                Lista.SelectedIndex = value == null ? -1 : TiposDoProblema.Indice(value);
            }
        }

        private void Desenhar(object s, DrawItemEventArgs e)
        {
            // Na caixa aparece o que foi escolhido, sem a cor de realce.
            bool naCaixa = (e.State & DrawItemState.ComboBoxEdit) != 0;
            // The highlight is shown only on the open list's rows, never in the closed box.
            bool realce = (e.State & DrawItemState.Selected) != 0 && !naCaixa;
            using (var fundo = new SolidBrush(realce ? Color.FromArgb(238, 246, 243) : Color.White))
                e.Graphics.FillRectangle(fundo, e.Bounds);
            // Index -1 means nothing has been chosen. The placeholder is then drawn in grey with a
            // regular weight.
            string rotulo = e.Index >= 0 ? (string)Lista.Items[e.Index] : "Escolha o tipo…";
            using (Font f = Estilo.Fonte(14, e.Index >= 0))
                TextRenderer.DrawText(e.Graphics, rotulo, f,
                    new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height),
                    e.Index >= 0 ? Estilo.Texto : Estilo.Sub,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Same as in Campo: Height is set in the constructor before Lista is created, so
            // layout can run while it is still null.
            if (Lista != null) Lista.SetBounds(6, 23, Width - 12, 28);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Estilo.Qualidade(g);
            using (Font f = Estilo.Fonte(11, true))
                TextRenderer.DrawText(g, rotulo, f, new Point(0, 0), Estilo.Sub, TextFormatFlags.NoPadding);
            using (var quadro = Estilo.Arredondado(new Rectangle(0, 18, Width - 1, Height - 19), 8))
            using (var pena = new Pen(Lista.Focused ? Estilo.Verde3 : Estilo.Borda))
                g.DrawPath(pena, quadro);
        }
    }

    /// <summary>Janela sem a barra do Windows e com sombra. Barra verde em cima com título e ✕ (só quando comX);
    /// o corpo é branco e nele as janelas montam o próprio desenho.</summary>
    public class JanelaNorlatia : Form
    {
        protected readonly Panel Barra;
        protected readonly Panel Corpo;
        private readonly Label titulo;
        private readonly Label xis;
        /// <summary>Cor da barra do alto.</summary>
        public Color CorDaBarra { get { return Barra.BackColor; } set { Barra.BackColor = value; } }

        /// <summary>Pedido de fechar, pelo ✕ ou pelo Esc. Se ninguém tratar o evento, a janela apenas fecha.</summary>
        public event EventHandler PediuFechar;

        private int contorno;
        /// <summary>A faixa colorida em volta da janela, em pixels: 0 = nenhuma. O valor vira o Padding da janela, que deixa a faixa à vista.</summary>
        public int Contorno
        {
            get { return contorno; }
            // The padding shrinks the area the docked Barra and Corpo can use. That leaves a strip
            // of this width at the edges, and OnPaint fills it.
            set { contorno = value; Padding = new Padding(value); Invalidate(); }
        }

        public Color CorDoContorno = Estilo.Amarelo;

        public JanelaNorlatia(string texto, int largura, bool comX)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Text = texto;
            // Scaling is off: every position and size in these windows is a fixed pixel value.
            AutoScaleMode = AutoScaleMode.None;
            Font = Estilo.Fonte(14, false);
            Width = largura;
            // KeyPreview lets the form see Esc even while a child control has the focus.
            KeyPreview = true;
            // O Alt+Tab busca o ícone na forma, não no executável: sem isto a janela aparecia sem nenhum.
            ShowIcon = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* sem ícone é só o default */ }

            Barra = new Panel { BackColor = Estilo.Verde, Height = 38, Dock = DockStyle.Top };
            titulo = new Label
            {
                Text = texto,
                ForeColor = Color.White,
                Font = Estilo.Fonte(14, true),
                AutoSize = false,
                Left = 14,
                Top = 0,
                Height = 38,
                Width = largura - 60,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Barra.Controls.Add(titulo);
            xis = new Label
            {
                Text = "✕",
                ForeColor = Color.FromArgb(178, 255, 255, 255),
                Font = Estilo.Fonte(14, false),
                AutoSize = false,
                Width = 38,
                Height = 38,
                Left = largura - 38 - 4,
                Top = 0,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                Visible = comX,
                BackColor = Color.Transparent
            };
            xis.Click += (s, e) => Pedir();
            Barra.Controls.Add(xis);

            // A barra e o título arrastam a janela.
            foreach (Control c in new Control[] { Barra, titulo })
            {
                c.MouseDown += Arrastar;
                c.MouseMove += Mover;
                c.MouseUp += (s, e) => arrastando = false;
            }

            Corpo = new Panel { BackColor = Color.White, Dock = DockStyle.Fill };
            // Corpo (Fill) goes in before Barra (Top). WinForms docks in reverse z-order, so the
            // bar takes its top strip first and the body fills what is left. Reversed, the body
            // would sit under the bar.
            Controls.Add(Corpo);
            Controls.Add(Barra);
        }

        public string Titulo { get { return titulo.Text; } set { titulo.Text = value; } }

        /// <summary>Avisa quem tratar o PediuFechar; sem ninguém, fecha a janela.</summary>
        protected void Pedir()
        {
            EventHandler h = PediuFechar;
            // With no handler, the window simply closes. With one, closing is left to the handler.
            if (h != null) h(this, EventArgs.Empty); else Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc só vale onde o ✕ vale.
            if (e.KeyCode == Keys.Escape && xis.Visible) { e.Handled = true; Pedir(); }
            base.OnKeyDown(e);
        }

        // Arrastar a partir da barra; no título a conta soma a posição dele na barra.
        private bool arrastando;
        private Point arrasto;
        /// <summary>
        /// Offsets are kept in bar coordinates. The title reports positions relative to itself, so
        /// its Left is added (its Top is 0). A press at x=5 on the title gives 19 on the bar.
        /// </summary>
        private void Arrastar(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { arrastando = true; arrasto = e.Location; if (s == titulo) arrasto.Offset(titulo.Left, 0); } }
        private void Mover(object s, MouseEventArgs e)
        {
            if (!arrastando) return;
            Point p = e.Location;
            if (s == titulo) p.Offset(titulo.Left, 0);
            // The window moves by how far the pointer has drifted from the grab point, so the
            // grabbed spot stays under the mouse.
            Location = new Point(Left + p.X - arrasto.X, Top + p.Y - arrasto.Y);
        }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; /* sombra */ return cp; }
        }

        /// <summary>Cantos redondos em todas as janelas: a região do Windows. Redonda a janela inteira, barra verde do
        /// topo incluída; a ✕ e o título acompanham a largura.</summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (xis == null || titulo == null) return; // o construtor muda a largura antes de criar a barra.
            xis.Left = Width - 38 - 4;
            titulo.Width = Width - 60;
            // The region has a fixed size, so it is rebuilt on every resize. Otherwise the window
            // would be cut to its old outline.
            using (var trajeto = Estilo.Arredondado(new Rectangle(0, 0, Width, Height), 10))
                Region = new Region(trajeto);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A faixa colorida: preenche o quadro inteiro; o Padding deixa ela à vista em volta do corpo.
            if (contorno > 0)
                using (var pincel = new SolidBrush(CorDoContorno))
                    e.Graphics.FillRectangle(pincel, ClientRectangle);
        }

        /// <summary>Ajusta a altura da janela ao último controle, com a margem de baixo.</summary>
        protected void Encaixar(Control ultimo, int baixo)
        {
            // ultimo.Bottom is measured inside Corpo, which starts under the bar, so the bar
            // height is added. In JanelaManutencao this gives 38 + 150 + aviso height + 20.
            Height = Barra.Height + ultimo.Bottom + baixo;
        }
    }

    /// <summary>A Manutenção que o cliente cumpre sozinho: oferece corrigir a comunicação e guarda o botão de chamar o suporte.</summary>
    public sealed class JanelaManutencao : JanelaNorlatia
    {
        public readonly Botao Corrigir;
        public readonly Botao Chamar;

        public JanelaManutencao()
            : base("YANDÉ Manutenção", 520, true)
        {
            Corrigir = new Botao("Corrigir comunicação", TipoDeBotao.Normal)
            { Largo = true, Icone = "\uE90F", Lado = "a manutenção de hoje", Left = 20, Top = 20, Width = 480, Height = 53 };
            Chamar = new Botao("Chamar suporte YANDÉ", TipoDeBotao.Primario)
            { Largo = true, Icone = "\uE7F6", Lado = "alguém da loja autoriza", Left = 20, Top = 85, Width = 480, Height = 53 };
            var aviso = new TextoRico("Também no caixa: Menu geral (F8) › Chamar suporte · na Retaguarda: Ajuda › Chamar suporte")
            { Px = 12.5f, Entrelinha = 1.45f, Cor = Estilo.Sub, Left = 20, Top = 150, Width = 480 };
            Corpo.Controls.Add(Corrigir); Corpo.Controls.Add(Chamar); Corpo.Controls.Add(aviso);
            // The height is measured before Encaixar, which reads aviso.Bottom to size the window.
            aviso.Height = aviso.AlturaPara(480);
            Encaixar(aviso, 20);
        }
    }

    /// <summary>Aviso do atalho sem servidor: mostra numa caixa vermelha a nota do AvisoSemTecnico. "Fechar" encerra; "Seguir" continua
    /// só com o código.</summary>
    public sealed class JanelaAtalhoSemServidor : JanelaNorlatia
    {
        public readonly Botao Fechar;
        public readonly Botao Seguir;
        /// <summary>O texto mostrado na caixa.</summary>
        public readonly string Texto;

        public JanelaAtalhoSemServidor(string contato)
            : base("Chamar suporte YANDÉ", 560, true)
        {
            TopMost = true; // a janela sempre na frente.
            Texto = AvisoSemTecnico.NoAtalhoSemServidor(contato);
            var pergunta = new Caixa { Fundo = Color.FromArgb(253, 236, 234), Contorno = Estilo.Vermelho, Raio = 8, Left = 20, Top = 20, Width = 520 };
            var corpo = new TextoRico(Texto) { Px = 14f, Entrelinha = 1.5f, Cor = Color.FromArgb(122, 28, 18), Left = 14, Top = 12, Width = 492 };
            pergunta.Controls.Add(corpo);
            Corpo.Controls.Add(pergunta);
            corpo.Height = corpo.AlturaPara(492);
            // The box height is the text height plus 12 px above and 12 px below. The text must be
            // measured first.
            pergunta.Height = corpo.Height + 24;

            Fechar = new Botao("Fechar", TipoDeBotao.Primario);
            Seguir = new Botao("Seguir só com o código", TipoDeBotao.Normal);
            Corpo.Controls.Add(Fechar); Corpo.Controls.Add(Seguir);
            Size a = Fechar.Natural(), b = Seguir.Natural();
            // The right edge is at 540 (20 margin + 520 box). Fechar goes first because Seguir is
            // placed 10 px to its left.
            Fechar.SetBounds(540 - a.Width, pergunta.Bottom + 16, a.Width, a.Height);
            Seguir.SetBounds(Fechar.Left - 10 - b.Width, pergunta.Bottom + 16, b.Width, b.Height);
            Encaixar(Fechar, 20);
        }
    }

    /// <summary>A janela de chamar o suporte: avisa o que o suporte vai fazer, pede quem está autorizando, o tipo do problema e uma nota opcional;
    /// depois mostra o código em letras grandes para ditar por telefone e acompanha a situação do chamado. Em caso de erro, mostra a mensagem e o botão Fechar.</summary>
    public sealed class JanelaChamar : JanelaNorlatia
    {
        /// <summary>A dica vai na própria caixa de texto, na linha do rótulo, em letra apagada.</summary>
        public const string DICA_DA_NOTA = "Não escreva senha, código nem dados de cliente.";
        public readonly Campo Quem;
        public readonly Campo Motivo;
        public readonly CampoLista Tipo;
        public readonly Botao Cancelar;
        public readonly Botao Gerar;

        private readonly Caixa aviso;
        private readonly TextoRico textoAviso;

        private readonly Label problema;
        private readonly Label rotuloCodigo;
        private readonly Label codigo;
        private readonly Label chamado;
        private readonly Caixa espera;
        private readonly TextoRico textoEspera;
        public readonly Botao CancelarChamado;

        private readonly Caixa alerta;
        private readonly TextoRico textoAlerta;
        /// <summary>O aviso que a pessoa está vendo agora (null: nada).</summary>
        private string alertaAtual;

        private readonly Caixa caixaErro;
        private readonly TextoRico textoErro;
        public readonly Botao Fechar;

        private bool temProblema;
        private bool naEspera;

        /// <summary>O aviso do alto da janela: null quando não há o que falar.</summary>
        public string AlertaAtual { get { return alertaAtual; } }

        public JanelaChamar(string quem, bool quemFixo, int limiteMin)
            : base("Chamar suporte YANDÉ", 700, true)
        {
            TopMost = true; // a janela sempre na frente.
            aviso = new Caixa { Left = 20, Top = 20, Width = 660 };
            textoAviso = new TextoRico(TextoDoAviso(limiteMin)) { Left = 14, Top = 14, Width = 632 };
            aviso.Controls.Add(textoAviso);

            Quem = new Campo("QUEM ESTÁ AUTORIZANDO", quem, quemFixo, 80) { Left = 20, Width = 324 };
            Tipo = new CampoLista("TIPO DO PROBLEMA", TiposDoProblema.Rotulos) { Left = 356, Width = 324 };
            Motivo = new Campo("O QUE ESTÁ ACONTECENDO (OPCIONAL)", "", false, 80)
            { Left = 20, Width = 660, Dica = DICA_DA_NOTA };
            problema = new Label
            { Left = 20, Width = 660, Height = 20, ForeColor = Estilo.Vermelho, Font = Estilo.Fonte(12.5f, true), Visible = false, BackColor = Color.White };
            Cancelar = new Botao("Cancelar", TipoDeBotao.Normal);
            Gerar = new Botao("Gerar código", TipoDeBotao.Primario);
            foreach (Control c in new Control[] { aviso, Quem, Tipo, Motivo, problema, Cancelar, Gerar })
                Corpo.Controls.Add(c);

            rotuloCodigo = new Label
            { Text = "PASSE ESTE CÓDIGO AO SUPORTE", ForeColor = Estilo.Sub, Font = Estilo.Fonte(12.5f, true),
              TextAlign = ContentAlignment.MiddleCenter, Visible = false, AutoSize = false, BackColor = Color.White };
            codigo = new Label
            { Text = "", ForeColor = Estilo.Texto, Font = new Font("Consolas", 31.5f, FontStyle.Bold),
              TextAlign = ContentAlignment.MiddleCenter, Visible = false, AutoSize = false, BackColor = Color.White };
            codigo.Paint += PintarCodigo;
            chamado = new Label
            { ForeColor = Estilo.Sub, Font = Estilo.Fonte(12.5f, false), TextAlign = ContentAlignment.MiddleCenter, Visible = false, AutoSize = false, BackColor = Color.White };
            espera = new Caixa { Fundo = Estilo.Espera, Contorno = Color.Empty, Raio = 8, Visible = false };
            textoEspera = new TextoRico("") { Px = 13, Entrelinha = 1.4f, Centro = true };
            espera.Controls.Add(textoEspera);
            CancelarChamado = new Botao("Cancelar chamado", TipoDeBotao.Normal) { Visible = false };
            foreach (Control c in new Control[] { rotuloCodigo, codigo, chamado, espera, CancelarChamado })
                Corpo.Controls.Add(c);

            alerta = new Caixa { Fundo = Color.FromArgb(253, 236, 234), Contorno = Estilo.Vermelho, Raio = 8, Visible = false };
            textoAlerta = new TextoRico("") { Px = 13.5f, Entrelinha = 1.45f, Cor = Color.FromArgb(122, 28, 18), Left = 12, Top = 10 };
            alerta.Controls.Add(textoAlerta);
            Corpo.Controls.Add(alerta);

            caixaErro = new Caixa { Fundo = Color.FromArgb(253, 236, 234), Contorno = Color.FromArgb(230, 161, 153), Visible = false };
            textoErro = new TextoRico("") { Left = 14, Top = 14 };
            caixaErro.Controls.Add(textoErro);
            Fechar = new Botao("Fechar", TipoDeBotao.Primario) { Visible = false };
            Corpo.Controls.Add(caixaErro); Corpo.Controls.Add(Fechar);

            // This sets the first layout and the window height before the window is shown.
            MostrarAviso();
        }

        public static string TextoDoAviso(int limiteMin)
        {
            // 60 gives "1 hora", 120 gives "2 horas" and 90 gives "90 minutos". Zero is a multiple
            // of 60, so it gives "0 horas".
            string tempo = limiteMin == 60 ? "1 hora" : limiteMin % 60 == 0 ? (limiteMin / 60) + " horas" : limiteMin + " minutos";
            return "**O suporte YANDÉ vai ver e controlar este computador** para resolver o seu chamado. O que estiver aberto na tela poderá ser visto.\n"
                + "• Feche WhatsApp, banco e e-mail.\n"
                + "• **Nunca informe senhas**: digite você mesmo.\n"
                + "• Você pode **encerrar quando quiser**. Cada sessão dura no máximo **" + tempo + "**.";
        }

        // Ao trocar de largura, centraliza de novo a janela na horizontal da tela em que ela está.
        private void Posicionar(int largura)
        {
            // With the width unchanged, nothing moves, so a window the user dragged stays put when
            // only the content is refreshed. Only the horizontal position is recentred; Top stays.
            if (Width == largura) return;
            // The working area is read before the width changes, so the window is centred on the
            // screen it is on now.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Width = largura;
            Left = wa.Left + (wa.Width - largura) / 2;
        }

        public void MostrarAviso()
        {
            Posicionar(700);
            textoAviso.Height = textoAviso.AlturaPara(632);
            aviso.Height = textoAviso.Height + 28;
            // Quem and Tipo share a row, each 324 wide with 12 px between them.
            Quem.Top = Tipo.Top = aviso.Bottom + 14;
            Motivo.Top = Quem.Bottom + 12;
            problema.Top = Motivo.Bottom + 6;
            Size x = Cancelar.Natural(), g = Gerar.Natural();
            // Only a visible problem line takes room. With none, the buttons sit 14 px below the
            // note.
            int fim = (temProblema ? problema.Bottom : Motivo.Bottom) + 14;
            // The buttons are right-aligned at x=680 (20 margin + 660 content width). Gerar is
            // placed first because Cancelar is positioned from its Left.
            Gerar.SetBounds(680 - g.Width, fim, g.Width, g.Height);
            Cancelar.SetBounds(Gerar.Left - 10 - x.Width, fim, x.Width, x.Height);
            Encaixar(Gerar, 20);
        }

        /// <summary>Mostra o problema em vermelho abaixo da nota; texto vazio esconde a linha.</summary>
        public void Problema(string texto)
        {
            problema.Text = texto ?? "";
            temProblema = !string.IsNullOrEmpty(texto);
            problema.Visible = temProblema;
            // A relayout follows so the buttons move below the problem line, or back up when it is
            // cleared.
            MostrarAviso();
        }

        public void MostrarCodigo(string codigoTxt, string linhaDoChamado, string situacao)
        {
            // Mantém o aviso que já estava à vista.
            MostrarCodigo(codigoTxt, linhaDoChamado, situacao, alertaAtual);
        }

        /// <summary>Mostra o código com o aviso de cima junto: o que a pessoa está vendo agora.</summary>
        public void MostrarCodigo(string codigoTxt, string linhaDoChamado, string situacao, string alertaTxt)
        {
            foreach (Control c in new Control[] { aviso, Quem, Tipo, Motivo, problema, Cancelar, Gerar, caixaErro, Fechar })
                c.Visible = false;
            foreach (Control c in new Control[] { rotuloCodigo, codigo, chamado, espera, CancelarChamado })
                c.Visible = true;
            naEspera = true;
            // An empty text is stored as null, so Situacao treats "" and null as the same "no
            // alert" and does not redraw when one changes into the other.
            alertaAtual = string.IsNullOrEmpty(alertaTxt) ? null : alertaTxt;
            // The code screen is 520 wide. Its contents use 476, leaving 22 px margins.
            Posicionar(520);

            const int m = 22;
            int y = m;
            if (alertaAtual != null)
            {
                textoAlerta.Text = alertaAtual;
                textoAlerta.Width = 452;
                textoAlerta.Height = textoAlerta.AlturaPara(452);
                // The alert box is 476 wide (520 minus two 22 px margins). The text is 452 wide,
                // with 12 px on each side, and 10 px above and below gives the +20.
                alerta.SetBounds(m, m, 476, textoAlerta.Height + 20);
                alerta.Visible = true;
                y = alerta.Bottom + 14;
                textoAlerta.Invalidate();
            }
            else alerta.Visible = false;
            rotuloCodigo.SetBounds(m, y, 476, 20);
            // With no code yet, an ellipsis is shown in its place.
            codigo.Text = codigoTxt ?? "…";
            codigo.SetBounds(m, rotuloCodigo.Bottom + 12, 476, 58);
            chamado.Text = linhaDoChamado ?? "";
            chamado.SetBounds(m, codigo.Bottom + 12, 476, 20);
            textoEspera.Text = situacao ?? "";
            textoEspera.SetBounds(8, 8, 460, textoEspera.AlturaPara(460));
            // The wait box is the text height plus 8 px above and below.
            espera.SetBounds(m, chamado.Bottom + 12, 476, textoEspera.Height + 16);
            Size cs = CancelarChamado.Natural();
            CancelarChamado.SetBounds(m, espera.Bottom + 12, 476, cs.Height);
            Encaixar(CancelarChamado, m);
            codigo.Invalidate(); textoEspera.Invalidate();
        }

        /// <summary>Troca a situação da espera se a janela estiver mostrando o código.</summary>
        public void Situacao(string situacao)
        {
            // MostrarCodigo stores situacao ?? "", so the comparison uses the same form. Repeated
            // calls with an unchanged text do no relayout.
            if (naEspera && textoEspera.Text != (situacao ?? ""))
                MostrarCodigo(codigo.Text, chamado.Text, situacao);
        }

        /// <summary>Troca a situação, a linha do chamado e o aviso de cima se algum deles mudou e a janela estiver mostrando o código.</summary>
        public void Situacao(string situacao, string linhaDoChamado, string alertaTxt)
        {
            string alertaNovo = string.IsNullOrEmpty(alertaTxt) ? null : alertaTxt;
            // Each value is compared in the form MostrarCodigo stores it (null as ""; an empty
            // alert as null), so only a real change redoes the layout.
            if (naEspera && (textoEspera.Text != (situacao ?? "") || chamado.Text != (linhaDoChamado ?? "") || alertaAtual != alertaNovo))
                MostrarCodigo(codigo.Text, linhaDoChamado, situacao, alertaNovo);
        }

        public void MostrarErro(string texto)
        {
            // This hides every control in the body, including ones not listed in MostrarCodigo.
            // Clearing naEspera makes later Situacao calls stop bringing back the code screen over
            // the error.
            foreach (Control c in Corpo.Controls) c.Visible = false;
            naEspera = false;
            Posicionar(520);
            textoErro.Text = texto ?? "";
            textoErro.Width = 448;
            textoErro.Height = textoErro.AlturaPara(448);
            // The text is 448 wide (476 minus 14 px on each side), and 14 px above and below gives
            // the +28.
            caixaErro.SetBounds(22, 22, 476, textoErro.Height + 28);
            caixaErro.Visible = true;
            Size b = Fechar.Natural();
            // The button is right-aligned with the error box's right edge at 22 + 476 = 498.
            Fechar.SetBounds(498 - b.Width, caixaErro.Bottom + 14, b.Width, b.Height);
            Fechar.Visible = true;
            Encaixar(Fechar, 22);
        }

        // O código com mais distância entre as letras, centralizado.
        private void PintarCodigo(object s, PaintEventArgs e)
        {
            Label lbl = (Label)s;
            Graphics g = e.Graphics;
            Estilo.Qualidade(g);
            // The Label has already drawn its own text by the time the Paint event runs, so the
            // surface is wiped first; without this the plain text would show under the spaced
            // letters.
            g.Clear(lbl.BackColor);
            int total = 0;
            var larguras = new System.Collections.Generic.List<int>();
            foreach (char ch in lbl.Text)
            {
                int w = TextRenderer.MeasureText(g, ch.ToString(), lbl.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                larguras.Add(w);
                // Each letter adds its width plus a 4 px gap, so the total carries one trailing
                // gap that the centring below takes back out.
                total += w + 4;
            }
            // The +4 removes that trailing gap. For example, three letters 20 px wide give a total
            // of 72 and an ink width of 68, so in a 476 px label the first letter starts at (476 -
            // 72 + 4) / 2 = 204.
            int x = (lbl.Width - total + 4) / 2;
            for (int i = 0; i < lbl.Text.Length; i++)
            {
                // The box is 2 px wider than the measured letter, so a glyph measured with
                // NoPadding has a little slack at its edge.
                TextRenderer.DrawText(g, lbl.Text[i].ToString(), lbl.Font, new Rectangle(x, 0, larguras[i] + 2, lbl.Height),
                    lbl.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += larguras[i] + 4;
            }
        }
    }
}
