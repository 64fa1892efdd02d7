/*
 * Runs an install or update wizard in a fixed-size window with a header (title, subtitle), a
 * central panel holding the current Pagina, and a footer with Back, Next and Cancel. Avancar
 * validates the current page, asks Proxima for the next one based on the page type and Escolha,
 * pushes the current page on the anteriores stack and calls Mostrar; Voltar pops it back. Pages
 * share state through the internal fields (Amb, Motor, answers in R, Escolha). They call Ocupado
 * while work runs and Terminou when it ends, which blanks secrets and shows the final page. In
 * update mode, one-second timers drive five-second countdowns that start the update by themselves
 * or reopen programs after success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Norlatia.Instalador
{
    public sealed class Assistente : Form
    {
        internal readonly Ambiente Amb;
        internal readonly Motor Motor;
        /// <summary>
        /// Answers collected across the pages; Terminou blanks its password, PIN and
        /// recovery-password fields once a run ends.
        /// </summary>
        internal readonly Respostas R = new Respostas();
        /// <summary>
        /// Route key set on the first page; Proxima and Avancar branch on values such as
        /// "completo", "copia", "cofre" and "aprovar".
        /// </summary>
        internal string Escolha;
        internal string PastaDaFerramenta;
        internal string SenhaDaFerramenta;
        /// <summary>
        /// Set by Terminou; null means success, which is one of the conditions for the reopen
        /// countdown.
        /// </summary>
        internal string Erro;
        internal string ArquivoDoRegistro;
        internal bool Captura;

        private readonly Label titulo;
        private readonly Label sub;
        private readonly Panel centro;
        private readonly Button voltar;
        private readonly Button avancar;
        private readonly Button cancelar;
        private Pagina atual;
        /// <summary>
        /// History for Voltar: each advance pushes the page it leaves, and IrParaOCofre and
        /// Terminou clear it so Back cannot return past those points.
        /// </summary>
        private readonly Stack<Pagina> anteriores = new Stack<Pagina>();
        /// <summary>
        /// True while a page reports work in progress; it blocks Voltar and cancels any attempt to
        /// close the window.
        /// </summary>
        private bool ocupado;
        /// <summary>
        /// Once set, closing no longer asks for confirmation.
        /// </summary>
        private bool terminou;
        private System.Windows.Forms.Timer relogio;
        private int contagem;

        public Assistente(Ambiente amb, bool captura)
        {
            Amb = amb;
            Motor = new Motor(amb);
            Captura = captura;
            Text = (amb.Atualizador ? "YANDÉ Commerce — atualização" : "YANDÉ Commerce — instalação")
                + (amb.Simular ? "  [SIMULAÇÃO: nada é instalado de verdade]" : "");
            Font = Ui.Fonte;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 540);
            // If the icon cannot be extracted, the error is ignored and the window keeps its
            // default icon.
            try { Icon = global::System.Drawing.Icon.ExtractAssociatedIcon(Pacote.Executavel); }
            catch { }

            Panel cabeca = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White };
            Controls.Add(cabeca);
            titulo = new Label { Left = 20, Top = 12, Width = 720, Height = 28, Font = new Font("Segoe UI", 13.5f, FontStyle.Bold), ForeColor = Ui.Verde };
            cabeca.Controls.Add(titulo);
            sub = new Label { Left = 20, Top = 40, Width = 720, Height = 32, Font = Ui.Fonte, ForeColor = Ui.Cinza };
            cabeca.Controls.Add(sub);

            Panel rodape = new Panel { Dock = DockStyle.Bottom, Height = 52 };
            Controls.Add(rodape);
            rodape.Controls.Add(new Label { Left = 0, Top = 0, Width = 760, Height = 1, BackColor = SystemColors.ControlDark });
            rodape.Controls.Add(new Label { Left = 20, Top = 18, Width = 330, Height = 18, Font = Ui.Pequena, ForeColor = Ui.Cinza, Text = Programa.Versao(amb) });
            voltar = Ui.Botao(rodape, "< Voltar", 430, 12, 100);
            avancar = Ui.Botao(rodape, "Avançar >", 536, 12, 100);
            cancelar = Ui.Botao(rodape, "Cancelar", 648, 12, 92);
            voltar.Click += (s, e) => Voltar();
            avancar.Click += (s, e) => Avancar();
            cancelar.Click += (s, e) => Close();

            centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 6) };
            Controls.Add(centro);
            // Brought to the front so it docks last, letting the Fill panel take only the space
            // left between header and footer.
            centro.BringToFront();
            AcceptButton = avancar;
            // Closing is refused while busy; otherwise confirmation is asked only when the run has
            // not finished, the window is not in capture mode and the user has moved past the
            // first page.
            FormClosing += (s, e) => { if (ocupado) { e.Cancel = true; return; } if (!terminou && !Captura && anteriores.Count > 0 && MessageBox.Show(this, "Sair sem concluir?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true; };

            Mostrar(new PaginaInicio(this));
            // Waits for Shown so the first page is in place before ComecarSozinho searches its
            // controls.
            if (amb.Atualizador && !captura && (amb.ServidorInstalado || amb.ProgramasInstalados))
            {
                Shown += (s, e) => ComecarSozinho();
            }
        }

        private string QuemReabre()
        {
            List<string> quem = new List<string>();
            // Any key other than "pdv" is named as the back office; two keys are joined as "X e
            // Y".
            foreach (string k in Amb.Reabrir) quem.Add(k == "pdv" ? "o PDV" : "a Retaguarda");
            return string.Join(" e ", quem.ToArray());
        }

        private void ComecarSozinho()
        {
            // Preselects the update option only if the page holds a direct child with that name;
            // the search does not recurse.
            Control[] opcao = atual.Controls.Find("opcao-atualizar", false);
            if (opcao.Length > 0) ((RadioButton)opcao[0]).Checked = true;
            Escolha = "atualizar";
            contagem = 5;
            Action texto = delegate { sub.Text = "A atualização começa sozinha em " + contagem + " s" + (Amb.Reabrir.Count > 0 ? " e, no fim, " + QuemReabre() + " abre de novo" : "") + ". Para não atualizar agora, clique em Cancelar."; };
            texto();
            relogio = new System.Windows.Forms.Timer { Interval = 1000 };
            relogio.Tick += delegate
            {
                // Leaving the first page or disposing the form stops the countdown.
                if (!(atual is PaginaInicio) || IsDisposed) { relogio.Stop(); return; }
                // Starting from 5, the ticks show 4, 3, 2 and 1, and the fifth tick, about five
                // seconds in, jumps to the progress page.
                if (--contagem > 0) { texto(); return; }
                relogio.Stop();
                // Pushed by hand because Avancar is bypassed, so the history matches a normal
                // advance.
                anteriores.Push(atual);
                Mostrar(new PaginaProgresso(this));
            };
            relogio.Start();
        }

        internal string TituloAtual { get { return titulo.Text; } }

        /// <summary>
        /// Replaces the central page and syncs the header and buttons from it: Back is hidden on
        /// the progress and final pages, Cancel only on the final page, and Next is disabled during
        /// progress unless in capture mode. Entrar runs last, after the page is in the panel.
        /// </summary>
        internal void Mostrar(Pagina p)
        {
            centro.Controls.Clear();
            atual = p;
            centro.Controls.Add(p);
            titulo.Text = p.Titulo;
            sub.Text = p.Subtitulo;
            avancar.Text = p.TextoDoAvancar;
            bool fim = p is PaginaFim;
            bool corrida = p is PaginaProgresso;
            voltar.Visible = !fim && !corrida;
            voltar.Enabled = anteriores.Count > 0;
            cancelar.Visible = !fim;
            avancar.Enabled = !corrida || Captura;
            p.Entrar();
        }

        /// <summary>
        /// The first page branches on Escolha, and unknown choices go straight to the summary. The
        /// configure path runs through CNPJs, licence, store, owner and summary. Summary, copy and
        /// vault lead to progress, then to the final page; null means there is no next page.
        /// </summary>
        private Pagina Proxima(Pagina p)
        {
            if (p is PaginaInicio)
            {
                if (Escolha == "completo" || Escolha == "servidor" || Escolha == "zerado-configurar") return new PaginaCnpjs(this);
                if (Escolha == "recuperar" || Escolha == "zerado-recuperar") return new PaginaRecuperar(this);
                if (Escolha == "zerado-voltar") return new PaginaVoltarZerar(this);
                if (Escolha == "copia") return new PaginaCopia(this);
                if (Escolha == "cofre") return new PaginaCofre(this);
                return new PaginaResumo(this);
            }
            if (p is PaginaCnpjs) return new PaginaLicenca(this);
            if (p is PaginaLicenca) return new PaginaLoja(this);
            if (p is PaginaLoja) return new PaginaDono(this);
            if (p is PaginaDono || p is PaginaRecuperar || p is PaginaVoltarZerar) return new PaginaResumo(this);
            if (p is PaginaResumo || p is PaginaCopia || p is PaginaCofre) return new PaginaProgresso(this);
            if (p is PaginaProgresso) return new PaginaFim(this);
            return null;
        }

        private void Avancar()
        {
            // On the final page Next acts as Finish and closes without confirmation.
            if (atual is PaginaFim) { terminou = true; Close(); return; }
            string pendencia = atual.Validar();
            if (pendencia != null) { MessageBox.Show(this, pendencia, "Confira", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The approve choice opens a modal dialog and stays on the first page.
            if (atual is PaginaInicio && Escolha == "aprovar") { DialogoAprovar.Abrir(this, this); return; }
            if (atual is PaginaResumo || atual is PaginaCopia || atual is PaginaCofre)
            {
                List<string> problemas = Motor.Problemas(Amb, R);
                // The copy, vault and service choices proceed even when Motor reports problems;
                // every other choice stops and lists them one per line.
                if (Escolha != "copia" && Escolha != "cofre" && Escolha != "servico" && problemas.Count > 0) { MessageBox.Show(this, string.Join("\r\n", problemas.ToArray()), "Confira", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            Pagina proximo = Proxima(atual);
            if (proximo == null) { Close(); return; }
            anteriores.Push(atual);
            Mostrar(proximo);
        }

        /// <summary>
        /// Restarts the flow on the vault page, resetting the previous result and the history, so
        /// it can be entered from the final page.
        /// </summary>
        internal void IrParaOCofre()
        {
            Escolha = "cofre";
            Erro = null;
            ArquivoDoRegistro = null;
            terminou = false;
            anteriores.Clear();
            Mostrar(new PaginaCofre(this));
        }

        private void Voltar()
        {
            if (anteriores.Count > 0 && !ocupado) Mostrar(anteriores.Pop());
        }

        /// <summary>
        /// Pages call this around long work; it disables all three buttons and, through ocupado,
        /// blocks closing and going back.
        /// </summary>
        internal void Ocupado(bool sim)
        {
            ocupado = sim;
            voltar.Enabled = !sim;
            avancar.Enabled = !sim;
            cancelar.Enabled = !sim;
        }

        /// <summary>
        /// Ends a run: it records the result, re-enables the buttons, blanks the collected secrets,
        /// clears the history and shows the final page.
        /// </summary>
        internal void Terminou(string erro, string arquivoDoRegistro)
        {
            Erro = erro;
            ArquivoDoRegistro = arquivoDoRegistro;
            terminou = true;
            Ocupado(false);
            R.DonoSenha = "";
            R.DonoPin = "";
            R.SenhaRecuperacao = "";
            SenhaDaFerramenta = null;
            anteriores.Clear();
            Mostrar(new PaginaFim(this));
            // The reopen countdown runs only after a successful update outside capture mode, with
            // programs to reopen and with Motor allowing it.
            if (erro == null && Amb.Atualizador && Amb.Reabrir.Count > 0 && !Captura && Motor.PodeReabrir)
            {
                contagem = 5;
                string quem = QuemReabre();
                Action texto = delegate { sub.Text = "Atualização concluída. Reabrindo " + quem + " em " + contagem + " s…"; };
                texto();
                relogio = new System.Windows.Forms.Timer { Interval = 1000 };
                relogio.Tick += delegate
                {
                    if (--contagem > 0) { texto(); return; }
                    relogio.Stop();
                    Motor.Reabrir(Amb.Reabrir);
                    // terminou is already true, so this close skips the confirmation.
                    Close();
                };
                relogio.Start();
            }
        }
    }
}
