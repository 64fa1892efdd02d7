/*
 * Three screens of the uninstaller, each built on the shared Tela base and reading its state from
 * the JanelaDesinstalador it receives (J). TelaProgresso shows one LinhaDoPasso row per Passo, an
 * overall bar and percentage, and a log box the user can hide; Atualizar recomputes the current
 * step and redoes the vertical layout, and Entrar starts J.Rodar unless J.Captura is set.
 * TelaProcurando only shows explanatory text and never lets the user advance. TelaFim chooses one
 * of three layouts in its constructor from J.Erro and J.Nada, stacking controls downward by
 * carrying a running y coordinate, and finishes with a row for the log file when one exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Norlatia.Instalador;

namespace Norlatia.Desinstalador
{
    // ─────────────────────────────────────────────────────────────────────────────
    // Tela de progresso — o roteiro inteiro numerado, cada passo com seu estado.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class TelaProgresso : Tela
    {
        public override string Titulo { get { return "Desinstalando…"; } }
        public override string Subtitulo { get { return "Não desligue o computador nem feche esta janela. Cada passo mostra o que está fazendo."; } }

        /// <summary>
        /// etapa names the current step; pct shows the overall percentage that matches the bar.
        /// </summary>
        private readonly Label etapa, pct;
        private readonly Barra geral;
        /// <summary>
        /// Holds one row per Passo, in the order of J.Passos; Atualizar repositions them on every
        /// call.
        /// </summary>
        private readonly List<LinhaDoPasso> linhas = new List<LinhaDoPasso>();
        private readonly LinkLabel alternar;
        private readonly TextBox registro;
        /// <summary>
        /// Starts true, so the log box is visible when the screen first appears.
        /// </summary>
        private bool mostrarRegistro = true;

        public TelaProgresso(JanelaDesinstalador j) : base(j)
        {
            etapa = Desenho.Rotulo(this, "Preparando…", 8, 4, 600, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            pct = Desenho.Rotulo(this, "", 612, 4, 100, 20, Ui.Negrito, Ui.Verde, ContentAlignment.MiddleRight);
            geral = new Barra { Left = 8, Top = 28, Width = 704, Height = 14, BackColor = BackColor };
            Controls.Add(geral);
            int n = 1;
            // Rows are numbered from 1 in the order the steps come from J.Passos.
            foreach (Passo p in j.Passos) linhas.Add(new LinhaDoPasso(this, p, n++));

            alternar = new LinkLabel { Left = 8, Width = 300, Height = 18, Font = Ui.Pequena, LinkColor = Ui.Verde, ActiveLinkColor = Ui.Verde, TabStop = true };
            Controls.Add(alternar);
            // Toggling goes through the RegistroVisivel property so that the layout and the link
            // text are redone together.
            alternar.LinkClicked += delegate { RegistroVisivel = !mostrarRegistro; };

            registro = new TextBox
            {
                Left = 8, Width = 704, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = Cor.Registro, BackColor = SystemColors.Window, TabStop = false,
            };
            Controls.Add(registro);
            // Runs once after every control exists, because Atualizar touches all of them to set
            // their first positions and texts.
            Atualizar();
        }

        /// <summary>
        /// The setter always reruns the layout, even when the value does not change.
        /// </summary>
        public bool RegistroVisivel { get { return mostrarRegistro; } set { mostrarRegistro = value; Atualizar(); } }

        public void Atualizar()
        {
            List<Passo> ps = J.Passos;
            int atual = -1;
            // The first step that is Andando or Falhou counts as current; if none qualifies, atual
            // stays -1 and the heading falls back to "Preparando…".
            for (int i = 0; i < ps.Count; i++) if (ps[i].Estado == EstadoDoPasso.Andando || ps[i].Estado == EstadoDoPasso.Falhou) { atual = i; break; }

            // For example, atual = 2 with five steps gives "Passo 3 de 5 · " followed by that
            // step's name.
            etapa.Text = atual >= 0 ? ("Passo " + (atual + 1) + " de " + ps.Count + " · " + ps[atual].Nome) : "Preparando…";
            double f = Roteiro.Geral(ps);
            geral.Valor = f;
            // Floor means a fraction of 0.999 shows 99%, so 100% appears only when Roteiro.Geral
            // returns 1 or more.
            pct.Text = ((int)Math.Floor(f * 100)).ToString() + "%";

            int y = 54;
            // Each row places itself at y and returns the next free y, so rows stack downward from
            // 54.
            foreach (LinhaDoPasso l in linhas) y = l.Colocar(y);
            alternar.Top = y + 6;
            alternar.Text = mostrarRegistro ? "Ocultar o registro" : "Mostrar o registro";
            registro.Top = y + 26;
            // The log box reaches down to y = 390 but is never shorter than 60; Top 300 gives 90,
            // while Top 350 would give 40 and so becomes 60.
            registro.Height = Math.Max(60, 390 - registro.Top);
            registro.Visible = mostrarRegistro;
        }

        public void Registro(string texto)
        {
            // Replaces the whole text, then moves the caret to the end and scrolls there so the
            // newest line is in view.
            registro.Text = texto;
            registro.SelectionStart = registro.TextLength;
            registro.ScrollToCaret();
        }

        /// <summary>
        /// Adds one line with a CRLF ending, which is the line break a multiline TextBox uses.
        /// </summary>
        public void Anexar(string linha) { registro.AppendText(linha + "\r\n"); }

        public override void Entrar()
        {
            // While J.Captura is true, entering the screen does not start the run.
            if (J.Captura) return;
            J.Rodar(this);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Tela que procura — roda sozinha ao abrir.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class TelaProcurando : Tela
    {
        public override string Titulo { get { return "Desinstalar o YANDÉ Commerce deste computador"; } }
        public override string Subtitulo { get { return "Procurando o que o instalador da YANDÉ deixou neste computador…"; } }
        /// <summary>
        /// Always false, so this screen never lets the user move forward.
        /// </summary>
        public override bool PodeAvancar { get { return false; } }

        public TelaProcurando(JanelaDesinstalador j) : base(j)
        {
            Desenho.Texto(this, "Conferindo o serviço do Windows, as regras do firewall, o PDV, a Retaguarda, os atalhos, os dados da loja e o pareamento deste usuário. Nada é alterado nesta procura; leva alguns segundos.", 8, 6, 704, Ui.Fonte, Ui.Cinza);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Tela final.
    //   • Sucesso: o que foi removido, a cópia dos dados (quando apagados) ou onde os
    //     dados ficaram, e o que ficou no Windows → Concluir.
    //   • Sem erro: nada para remover → Concluir.
    //   • Erro: a causa, os passos e o que fazer → Concluir.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class TelaFim : Tela
    {
        public override string Titulo
        {
            get
            {
                // The error check comes before J.Nada, in the same order as the constructor's
                // branches, so a failed run never reads as "nothing to remove".
                if (J.Erro != null) return "Não foi concluído";
                if (J.Nada) return "Nada para remover";
                return "Removido deste computador";
            }
        }
        public override string Subtitulo
        {
            get
            {
                // NadaApagado decides between a failure that touched nothing and a partial removal
                // that needs another run.
                if (J.Erro != null) return J.NadaApagado ? "Nada foi apagado. Veja o motivo abaixo." : "Parte foi removida. Veja o que ficou e rode o desinstalador de novo.";
                if (J.Nada) return "O YANDÉ Commerce não está instalado neste computador. Nada foi feito.";
                // The success subtitle depends on E.ApagarDados, the same flag that chooses
                // Sucesso's layout.
                if (!J.E.ApagarDados) return "O YANDÉ Commerce foi desinstalado. Os dados da loja ficaram neste computador.";
                return "O YANDÉ Commerce foi desinstalado. Guarde a cópia de segurança dos dados.";
            }
        }
        public override string TextoDoAvancar { get { return "Concluir"; } }

        public TelaFim(JanelaDesinstalador j) : base(j)
        {
            // The layout is chosen only once, here, while Titulo and Subtitulo are recomputed on
            // every read.
            if (j.Erro != null) ComErro();
            else if (j.Nada) NadaParaRemover();
            else Sucesso();
        }

        // ── sem erro, mas nada havia ────────────────────────────────────────────────
        private void NadaParaRemover()
        {
            Cartao c = new Cartao(Cor.FundoOk, Cor.BordaOk, Ui.Verde) { Left = 8, Top = 4, Width = 704 };
            Controls.Add(c);
            c.Controls.Add(new Icone(28) { Left = 18, Top = 14, BackColor = Cor.FundoOk, Estado = EstadoDoPasso.Feito });
            Desenho.Rotulo(c, "Não há nada do YANDÉ Commerce neste computador.", 58, 10, 630, 24, Cor.Grande, Ui.Verde, ContentAlignment.MiddleLeft);
            Label t = Desenho.Texto(c, "Nem o serviço do Windows, nem as regras do firewall, nem o PDV, a Retaguarda, os atalhos ou os dados da loja. Nada foi alterado.", 58, 36, 630, Ui.Fonte, SystemColors.ControlText);
            // The card grows to fit the wrapped text plus 10 pixels of padding.
            c.Height = t.Bottom + 10;

            Registro(c.Bottom + 16);
        }

        // ── com sucesso ─────────────────────────────────────────────────────────────
        private void Sucesso()
        {
            Inventario inv = J.Inv;
            List<string> feitos = new List<string>();
            if (inv.TemServidor) feitos.Add("o servidor da loja");
            // Any value other than the exact string "ausente", including null, counts the Windows
            // service as removed.
            if (inv.Servico != "ausente") feitos.Add("o serviço do Windows");
            if (inv.TemPdv) feitos.Add("o PDV");
            if (inv.TemRetaguarda) feitos.Add("a Retaguarda");
            if (inv.Atalhos > 0) feitos.Add("os atalhos");
            if (inv.Regras.Count > 0) feitos.Add("as regras do firewall");

            Cartao c = new Cartao(Cor.FundoOk, Cor.BordaOk, Ui.Verde) { Left = 8, Top = 4, Width = 704 };
            Controls.Add(c);
            c.Controls.Add(new Icone(28) { Left = 18, Top = 14, BackColor = Cor.FundoOk, Estado = EstadoDoPasso.Feito });
            Desenho.Rotulo(c, "O YANDÉ Commerce foi removido deste computador.", 58, 10, 630, 24, Cor.Grande, Ui.Verde, ContentAlignment.MiddleLeft);
            // A negative Removidos means no count, so only "Removido" is shown; with 12, the line
            // reads "12 itens removidos: " followed by the items joined by Roteiro.Juntar.
            string linha1 = (J.Removidos >= 0 ? Cor.N(J.Removidos) + " itens removidos" : "Removido");
            Label t = Desenho.Texto(c, linha1 + (feitos.Count > 0 ? ": " + Roteiro.Juntar(feitos) + "." : "."), 58, 36, 630, Ui.Fonte, SystemColors.ControlText);
            c.Height = t.Bottom + 10;
            int y = c.Bottom + 14;

            if (J.E.ApagarDados)
            {
                // Prefers the path the copy was actually written to (CopiaEm) and otherwise shows
                // the configured destination.
                string copia = (J.CopiaEm != null ? J.CopiaEm : J.E.DestinoDaCopia);
                Desenho.Rotulo(this, "Cópia de segurança dos dados", 8, y, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
                Desenho.Caminho(this, copia, 8, y + 22, 520);
                Ui.Botao(this, "Abrir a pasta da cópia", 536, y + 20, 176).Click += delegate
                {
                    // Explorer's "/select," argument opens the folder with the quoted item
                    // selected; any failure is swallowed and the click does nothing.
                    try { Process.Start("explorer.exe", "/select," + Util.Aspas(copia)); } catch { }
                };
                // A negative CopiaFeita gives a generic sentence; the size is added only when
                // BytesDosDados is positive.
                string s = (J.CopiaFeita >= 0 ? Cor.N(J.CopiaFeita) + " arquivos" + (J.Inv.BytesDosDados > 0 ? " · " + Cor.Mb(J.Inv.BytesDosDados) : "") + ", conferidos com os dados antes de apagar." : "Cópia feita e conferida antes de apagar.");
                Label aviso = Desenho.Texto(this, s + " Para voltar a usar estes dados, chame o suporte da YANDÉ. As chaves do cofre da cópia só abrem neste computador.", 8, y + 52, 704, Ui.Pequena, Ui.Cinza);
                // Three cases: a positive Renomeados names the old pairing, zero says there was
                // none to turn off, and a negative value adds nothing.
                string pareado = (J.Renomeados > 0 ? " O pareamento do PDV e da Retaguarda deste usuário foi desligado (guardado como " + J.E.PareamentoAntigo + ")." : (J.Renomeados == 0 ? " Não havia pareamento deste usuário para desligar." : ""));
                Label apagado = Desenho.Texto(this, "Os dados da loja foram apagados deste computador (" + J.Inv.Dados + ")." + pareado, 8, aviso.Bottom + 8, 704, Ui.Fonte, SystemColors.ControlText);
                y = apagado.Bottom + 14;
            }
            else
            {
                Desenho.Rotulo(this, "Os dados da loja ficaram em " + J.Inv.Dados, 8, y, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
                Label aviso = Desenho.Texto(this, "Vendas, cadastros, cofre e cópias. Se o YANDÉ Commerce for instalado de novo aqui, a loja volta com eles. Para apagá-los depois, o suporte da YANDÉ usa o desinstalador do kit.", 8, y + 22, 704, Ui.Pequena, Ui.Cinza);
                y = aviso.Bottom + 14;
            }

            // O que fica.
            Desenho.Rotulo(this, "Ficou no Windows", 8, y, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
            Label ficou = Desenho.Texto(this, "O driver do leitor de digital (Futronic), que pode servir a outros programas, e os dados de cada usuário do PDV e da Retaguarda.", 8, y + 22, 704, Ui.Pequena, Ui.Cinza);
            // From here, y tracks the bottom of the last control placed.
            y = ficou.Bottom;

            List<string> frases = new List<string>();
            if (J.Pendentes.Count > 0) frases.Add("O serviço do Windows foi marcado para remoção e sai de vez quando o computador reiniciar.");
            if (J.Ficou.Count > 0)
            {
                // Singular and plural are built by joining strings: 1 gives "Ficou 1 item" and 3
                // gives "Ficaram 3 itens".
                frases.Add("Fica" + (J.Ficou.Count == 1 ? "ou 1 item" : "ram " + J.Ficou.Count + " itens") + " que o instalador da YANDÉ não criou (veja o registro).");
            }
            // The orange note is added only when at least one sentence applies.
            if (frases.Count > 0)
            {
                Label f = Desenho.Texto(this, string.Join(" ", frases.ToArray()), 8, y + 8, 704, Ui.Pequena, Ui.Laranja);
                y = f.Bottom;
            }

            Registro(y + 16);
        }

        // ── com erro ────────────────────────────────────────────────────────────────
        private void ComErro()
        {
            Cartao c = new Cartao(Cor.FundoAlerta, Cor.BordaAlerta, Cor.Alerta) { Left = 8, Top = 4, Width = 704 };
            Controls.Add(c);
            c.Controls.Add(new Icone(28) { Left = 18, Top = 12, BackColor = Cor.FundoAlerta, Estado = EstadoDoPasso.Falhou });
            // J.Erro becomes the card's headline; a null ErroDetalhe shows as an empty label.
            Desenho.Rotulo(c, J.Erro, 58, 8, 630, 24, Cor.Grande, Cor.Alerta, ContentAlignment.MiddleLeft);
            Label det = Desenho.Texto(c, (J.ErroDetalhe ?? ""), 58, 34, 630, Ui.Fonte, SystemColors.ControlText);
            c.Height = det.Bottom + 10;
            int y = c.Bottom + 10;

            if (J.Passos != null)
            {
                int n = 1;
                // Each step gets a new row, placed with 24 as the extra argument, and returns the
                // y for the next one.
                foreach (Passo p in J.Passos) y = new LinhaDoPasso(this, p, n++).Colocar(y, 24);
            }

            if (J.OQueFazer != null)
            {
                Desenho.Rotulo(this, "O que fazer", 8, y + 6, 704, 20, Ui.Negrito, SystemColors.ControlText, ContentAlignment.MiddleLeft);
                // y moves to the bottom of the wrapped advice text.
                y = Desenho.Texto(this, J.OQueFazer, 8, y + 28, 704, Ui.Fonte, SystemColors.ControlText).Bottom;
            }

            Registro(y + 12);
        }

        private void Registro(int y)
        {
            // Without a log file path, no log row or button is added.
            if (J.ArquivoDoRegistro == null) return;
            Desenho.Rotulo(this, "Registro: " + J.ArquivoDoRegistro, 8, y + 4, 560, 20, Ui.Pequena, Ui.Cinza, ContentAlignment.MiddleLeft);
            Ui.Botao(this, "Abrir o registro", 572, y, 140).Click += delegate
            {
                // Opens the quoted log path in Notepad; errors are ignored.
                try { Process.Start("notepad.exe", Util.Aspas(J.ArquivoDoRegistro)); } catch { }
            };
        }
    }
}
