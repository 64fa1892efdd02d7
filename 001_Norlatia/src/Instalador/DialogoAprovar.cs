/*
 * Approves a pending pairing request from another computer in a modal dialog. It lists the
 * requests fetched through the wizard's Motor and lets the user pick one and name the computer.
 * The user then confirms that the 6-digit code matches, and the dialog approves the request and
 * reloads the list. A non-null example list is shown without querying; Abrir passes null, so the
 * list loads once the dialog is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Norlatia.Instalador
{
    public sealed class DialogoAprovar : Form
    {
        private readonly Assistente a;
        private readonly ListView lista;
        private readonly TextBox nome;
        /// <summary>
        /// Kept in the same order as the rows, so a selected row index indexes this list directly.
        /// </summary>
        private List<Pedido> pedidos = new List<Pedido>();
        private readonly Label situacao;

        public DialogoAprovar(Assistente a, List<Pedido> exemplo)
        {
            this.a = a;
            Text = "Aprovar um computador";
            Font = Ui.Fonte;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 360);

            Ui.Rotulo(this, "Abra o programa no computador novo e peça o pareamento. O código de 6 números que aparece lá tem de ser o mesmo da linha escolhida aqui.", 12, 10, 576, 36);
            lista = new ListView
            {
                Left = 12,
                Top = 50,
                Width = 576,
                Height = 170,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                Font = Ui.Fonte
            };
            lista.Columns.Add("Código", 80);
            lista.Columns.Add("Computador", 220);
            lista.Columns.Add("Tipo", 110);
            lista.Columns.Add("Expira", 140);
            Controls.Add(lista);
            situacao = Ui.Nota(this, "", 12, 224, 440, 18);
            Button atualizar = Ui.Botao(this, "Atualizar a lista", 458, 224, 130);
            atualizar.Click += (s, e) => Carregar();
            nome = Ui.Linha(this, "Nome deste computador na loja (ex.: Caixa 001, Retaguarda)", 12, 256, 400, false);
            Button aprovar = Ui.Botao(this, "Aprovar", 392, 320, 94);
            Button fechar = Ui.Botao(this, "Fechar", 494, 320, 94);
            aprovar.Click += (s, e) => Aprovar();
            fechar.Click += (s, e) => Close();
            CancelButton = fechar;

            if (exemplo != null)
            {
                pedidos = exemplo;
                Listar();
            }
            else
            {
                // Loading waits for Shown so the dialog is already visible while the query runs.
                Shown += (s, e) => Carregar();
            }
        }

        /// <summary>
        /// Rebuilds the rows from pedidos and selects the first one, so Aprovar works without a
        /// click when there is at least one request.
        /// </summary>
        private void Listar()
        {
            lista.Items.Clear();
            foreach (Pedido p in pedidos) lista.Items.Add(new ListViewItem(new string[] { p.Codigo, p.Computador, p.Tipo, p.Expira }));
            if (lista.Items.Count > 0) lista.Items[0].Selected = true;
            situacao.Text = pedidos.Count == 0 ? "Nenhum pedido de pareamento esperando." : pedidos.Count + " pedido(s) esperando.";
        }

        private void Carregar()
        {
            Cursor = Cursors.WaitCursor;
            situacao.Text = "Consultando o servidor…";
            // Repaints now so the status text appears before the blocking server call.
            Refresh();
            // On failure, pedidos and the rows keep their previous contents; only the status line
            // is cleared.
            try { pedidos = a.Motor.Pareamentos(); Listar(); }
            catch (Exception ex) { situacao.Text = ""; MessageBox.Show(this, ex.Message, "Não consegui consultar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { Cursor = Cursors.Default; }
        }

        private void Aprovar()
        {
            // With MultiSelect off, this effectively rejects an empty selection.
            if (lista.SelectedIndices.Count != 1) { MessageBox.Show(this, "Escolha o pedido na lista.", Text); return; }
            Pedido escolhido = pedidos[lista.SelectedIndices[0]];
            if (nome.Text.Trim().Length == 0) { MessageBox.Show(this, "Informe o nome deste computador na loja.", Text); return; }
            // Any answer but Yes cancels without a message.
            if (MessageBox.Show(this, "O código " + escolhido.Codigo + " é o mesmo que aparece agora na tela do computador \"" + escolhido.Computador + "\"?", "Confira o código", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Motor receives the name untrimmed; only the success message trims it.
                a.Motor.Aprovar(escolhido, nome.Text);
                MessageBox.Show(this, "Aprovado: " + nome.Text.Trim() + ". O computador já pode entrar.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                nome.Text = "";
                // Reloads from the server after success; Carregar reports its own errors, so they
                // do not reach the catch below.
                Carregar();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Não foi aprovado", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { Cursor = Cursors.Default; }
        }

        public static void Abrir(IWin32Window dono, Assistente a)
        {
            using (DialogoAprovar d = new DialogoAprovar(a, null)) d.ShowDialog(dono);
        }
    }
}
