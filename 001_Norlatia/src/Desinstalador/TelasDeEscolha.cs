using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Norlatia.Instalador;

namespace Norlatia.Desinstalador
{
    // Uma tela do desinstalador, como a Pagina do instalador.
    public abstract class Tela : UserControl
    {
        protected readonly JanelaDesinstalador J;

        protected Tela(JanelaDesinstalador j)
        {
            J = j;
            Font = Ui.Fonte;
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;
        }

        public abstract string Titulo { get; }
        public abstract string Subtitulo { get; }
        public virtual string TextoDoAvancar { get { return "Continuar >"; } }
        // Falso deixa o Continuar apagado.
        public virtual bool PodeAvancar { get { return true; } }

        // Mensagem para a pessoa, ou null se pode seguir.
        public virtual string Validar() { return null; }

        // Roda toda vez que a tela vira a da frente.
        public virtual void Entrar() { }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Tela de abertura — o que a procura achou e o que fazer com os dados da loja.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class TelaInicio : Tela
    {
        public override string Titulo { get { return "Desinstalar o YANDÉ Commerce deste computador"; } }
        public override string Subtitulo { get { return "Veja o que foi encontrado e escolha o que fazer com os dados da loja. Nada foi alterado até aqui."; } }

        private readonly RadioButton apagar;
        private readonly TextBox pasta;
        private readonly Button outra;
        private readonly Label livre;

        public TelaInicio(JanelaDesinstalador j) : base(j)
        {
            Inventario inv = j.Inv;
            Desenho.Rotulo(this, "Encontrado neste computador", 8, 2, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            List<string> achados = Achados(inv);
            if (inv.TemDados) achados.Add("Os dados da loja: " + Cor.N(inv.ArquivosDosDados) + " arquivos · " + Cor.Mb(inv.BytesDosDados) + ", em " + inv.Dados);
            int y = Desenho.Lista(this, achados, 8, 24, 704, Ui.Fonte, SystemColors.ControlText);
            if (inv.Abertos.Count > 0)
                y = Desenho.Texto(this, "Aberto agora: " + string.Join(", ", inv.Abertos.ToArray()) + ". É fechado na hora de desinstalar; salve o que estiver fazendo nele.", 8, y + 2, 704, Ui.Fonte, Ui.Laranja).Bottom;

            y += 10;
            Desenho.Rotulo(this, "Os dados da loja", 8, y, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            RadioButton manter = new RadioButton { Name = "manter", Text = "Manter os dados neste computador", Left = 8, Top = y + 22, Width = 690, Height = 22, Font = Ui.Fonte, Checked = true };
            Controls.Add(manter);
            y = Desenho.Texto(this, inv.TemDados ? "Vendas, cadastros, cofre e cópias ficam em " + inv.Dados + ". Se o YANDÉ Commerce for instalado de novo aqui, a loja volta com eles."
                : "Não há dados da loja neste computador.", 27, y + 44, 680, Ui.Pequena, Ui.Cinza).Bottom;
            apagar = new RadioButton { Name = "apagar", Text = "Apagar os dados, depois de uma cópia de segurança conferida", Left = 8, Top = y + 4, Width = 690, Height = 22, Font = Ui.Fonte, Enabled = inv.TemDados };
            Controls.Add(apagar);
            y = Desenho.Texto(this, "A cópia vai para a pasta abaixo (pode ser um pendrive) e o pareamento do PDV e da Retaguarda deste usuário é desligado.", 27, y + 26, 680, Ui.Pequena, Ui.Cinza).Bottom;

            pasta = Desenho.Caminho(this, J.E.PastaBackup, 27, y + 8, 500);
            outra = Ui.Botao(this, "Outra pasta…", 536, y + 6, 176);
            outra.Click += delegate { Escolher(); };
            livre = Desenho.Rotulo(this, "", 27, y + 36, 685, 18, Ui.Pequena, Ui.Cinza, ContentAlignment.MiddleLeft);
            apagar.CheckedChanged += delegate { Mostrar(); };
            Mostrar();
        }

        // O que sai com os programas (os dados e o pareamento à parte).
        internal static List<string> Achados(Inventario inv)
        {
            List<string> l = new List<string>();
            if (inv.TemServidor) l.Add("O servidor da loja");
            if (inv.Servico != "ausente") l.Add("O serviço do Windows (" + inv.Servico + ")");
            List<string> programas = new List<string>();
            if (inv.TemPdv) programas.Add("o PDV");
            if (inv.TemRetaguarda) programas.Add("a Retaguarda");
            if (programas.Count > 0) l.Add("Os programas: " + Roteiro.Juntar(programas));
            List<string> outros = new List<string>();
            if (inv.Regras.Count > 0) outros.Add(inv.Regras.Count + (inv.Regras.Count == 1 ? " regra" : " regras") + " do firewall");
            if (inv.Atalhos > 0) outros.Add(inv.Atalhos + (inv.Atalhos == 1 ? " atalho" : " atalhos"));
            if (inv.VersoesGuardadas > 0) outros.Add(inv.VersoesGuardadas + (inv.VersoesGuardadas == 1 ? " versão guardada" : " versões guardadas"));
            if (inv.ItensParaRemover > 0) outros.Add(Cor.N(inv.ItensParaRemover) + " itens do instalador (pastas, arquivos, registro e desinstaladores)");
            string resto = Roteiro.Juntar(outros);
            if (resto.Length > 0) l.Add(char.ToUpper(resto[0]) + resto.Substring(1));
            return l;
        }

        private void Mostrar()
        {
            pasta.Enabled = outra.Enabled = livre.Enabled = apagar.Checked;
            long l = J.Inv.LivreNoDisco;
            livre.Text = l < 0 ? "" : Cor.Mb(l) + " livres neste disco; a cópia precisa de " + Cor.Mb(J.Inv.BytesDosDados) + ".";
            livre.ForeColor = l >= 0 && l < J.Inv.BytesDosDados ? Ui.Laranja : Ui.Cinza;
        }

        private void Escolher()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Pasta da cópia de segurança dos dados da loja", SelectedPath = J.E.PastaBackup })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                J.E.PastaBackup = pasta.Text = d.SelectedPath;
                J.Inv.LivreNoDisco = Inventario.Livre(d.SelectedPath);
                Mostrar();
            }
        }

        public override string Validar()
        {
            // Sem dados não há o que apagar, marcado ou não (como no /semtela).
            J.E.ApagarDados = apagar.Checked && J.Inv.TemDados;
            if (J.E.ApagarDados && J.Inv.LivreNoDisco >= 0 && J.Inv.LivreNoDisco < J.Inv.BytesDosDados)
                return "Não cabe a cópia dos dados (" + Cor.Mb(J.Inv.BytesDosDados) + ") no disco de " + J.E.PastaBackup + ": só há " + Cor.Mb(J.Inv.LivreNoDisco) + " livres. Escolha outra pasta, como um pendrive.";
            return null;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Confirmação de apagar os dados — só segue com APAGAR digitado.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class TelaConfirmacao : Tela
    {
        public override string Titulo { get { return "Apagar os dados da loja?"; } }
        public override string Subtitulo { get { return "Os dados saem deste computador depois da cópia de segurança. Para confirmar, digite APAGAR."; } }
        public override bool PodeAvancar { get { return campo.Text == "APAGAR"; } }

        private readonly TextBox campo;

        public TelaConfirmacao(JanelaDesinstalador j) : base(j)
        {
            Inventario inv = j.Inv;
            Cartao c = new Cartao(Cor.FundoAlerta, Cor.BordaAlerta, Cor.Alerta) { Left = 8, Top = 4, Width = 704 };
            Controls.Add(c);
            Desenho.Rotulo(c, "Vão ser apagados " + Cor.N(inv.ArquivosDosDados) + " arquivos (" + Cor.Mb(inv.BytesDosDados) + ")", 20, 10, 670, 24, Cor.Grande, Cor.Alerta, ContentAlignment.MiddleLeft);
            int y = Desenho.Lista(c, new[] {
                "Vendas, cadastros, cofre e cópias da loja, em " + inv.Dados + ".",
                "Antes, tudo é copiado e conferido em " + j.E.DestinoDaCopia + ". Se a cópia falhar, nada é apagado.",
                "O pareamento do PDV e da Retaguarda deste usuário é desligado (fica guardado como " + j.E.PareamentoAntigo + ").",
            }, 20, 38, 670, Ui.Fonte, SystemColors.ControlText);
            c.Height = y + 8;
            Desenho.Texto(this, "Para voltar a usar estes dados, chame o suporte da YANDÉ: as chaves do cofre da cópia só abrem neste computador.", 8, c.Bottom + 10, 704, Ui.Pequena, Ui.Cinza);

            Desenho.Rotulo(this, "Digite APAGAR para confirmar:", 8, c.Bottom + 48, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            campo = Ui.Campo(this, 8, c.Bottom + 70, 200, false);
            campo.Name = "confirmacao";
            campo.TextChanged += delegate { J.AtualizarBotoes(); };
        }

        public void Digitar(string texto) { campo.Text = texto; }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Resumo — monta o roteiro e mostra o que sai e o que fica.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class TelaResumo : Tela
    {
        public override string Titulo { get { return "Confira antes de desinstalar"; } }
        public override string Subtitulo { get { return "Nada foi alterado neste computador até aqui. A desinstalação começa em Desinstalar."; } }
        public override string TextoDoAvancar { get { return "Desinstalar"; } }

        public TelaResumo(JanelaDesinstalador j) : base(j)
        {
            Inventario inv = j.Inv;
            Escolhas e = j.E;
            j.Passos = Roteiro.Montar(inv, e);

            List<string> sai = TelaInicio.Achados(inv);
            List<string> fica = new List<string>();
            if (e.ApagarDados)
            {
                sai.Add("Os dados da loja (" + Cor.N(inv.ArquivosDosDados) + " arquivos · " + Cor.Mb(inv.BytesDosDados) + "), depois de copiados e conferidos");
                if (inv.Pareamentos.Count > 0) sai.Add("O pareamento deste usuário (guardado como " + e.PareamentoAntigo + ")");
                fica.Add("A cópia de segurança dos dados, em " + e.DestinoDaCopia);
            }
            else if (inv.TemDados) fica.Add("Os dados da loja, em " + inv.Dados);
            fica.Add("O driver do leitor de digital (Futronic), que pode servir a outros programas");
            fica.Add("Os dados de cada usuário do PDV e da Retaguarda");

            Desenho.Rotulo(this, "Sai deste computador", 8, 2, 344, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            Desenho.Lista(this, sai, 8, 24, 344, Ui.Fonte, SystemColors.ControlText);
            Desenho.Rotulo(this, "Fica neste computador", 368, 2, 344, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            Desenho.Lista(this, fica, 368, 24, 344, Ui.Fonte, SystemColors.ControlText);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // "Tem certeza?" — a última pergunta antes de começar a remover.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class DialogoTemCerteza : Form
    {
        public DialogoTemCerteza(JanelaDesinstalador j)
        {
            Text = "Tem certeza?";
            Font = Ui.Fonte;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 190);

            Controls.Add(new PictureBox { Left = 16, Top = 16, Width = 32, Height = 32, Image = SystemIcons.Warning.ToBitmap() });
            Desenho.Rotulo(this, "Desinstalar o YANDÉ Commerce agora?", 62, 14, 400, 24, Cor.Grande, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            string t = (j.Inv.TemServidor ? "O servidor da loja sai deste computador e os caixas ficam sem ele. " : "")
                + (j.E.ApagarDados ? "Os dados da loja são apagados depois da cópia em " + j.E.DestinoDaCopia + "; isto não se desfaz."
                                   : "Os dados da loja ficam neste computador.");
            Desenho.Texto(this, t, 62, 44, 404, Ui.Fonte, SystemColors.ControlText);

            Button sim = Ui.Botao(this, "Desinstalar", 268, 148, 100);
            Button nao = Ui.Botao(this, "Cancelar", 374, 148, 92);
            sim.DialogResult = DialogResult.Yes;
            nao.DialogResult = DialogResult.No;
            CancelButton = nao;
            // O Enter não desinstala por engano: o foco começa no Cancelar.
            ActiveControl = nao;
        }

        public static bool Perguntar(IWin32Window dono, JanelaDesinstalador j)
        {
            using (DialogoTemCerteza d = new DialogoTemCerteza(j)) return d.ShowDialog(dono) == DialogResult.Yes;
        }
    }
}
