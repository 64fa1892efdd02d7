/*
 * Installer wizard pages that collect the store's company registrations, the owner's login, the
 * inputs for restoring or undoing a reset store, and the destinations for the data backup and the
 * vault recovery copy. Each page reads its initial values from the shared wizard object A, mainly
 * its answers A.R and the tool fields PastaDaFerramenta and SenhaDaFerramenta. Each page writes
 * back to A in Validar, which returns null to accept the page or a message to block it. The CNPJ
 * page edits entries through DialogoCnpj, which can fill its fields from a background lookup
 * against the configured CNPJ API and writes to the entry only after validation passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Norlatia.Instalador
{
    /// <summary>
    /// Lists the CNPJ entries held in A.R.Cnpjs and adds, edits or removes them; the list view is
    /// only a display and is rebuilt from that collection after every change.
    /// </summary>
    public sealed class PaginaCnpjs : Pagina
    {
        /// <summary>
        /// Row i of this view always shows A.R.Cnpjs[i], because Listar rebuilds it in collection
        /// order; the button handlers use the selected row index directly as the collection index
        /// and depend on that.
        /// </summary>
        readonly ListView lista;

        public override string Titulo { get { return "Empresas (CNPJ) desta loja"; } }
        public override string Subtitulo
        {
            get
            {
                return "Digite o CNPJ e clique em Consultar: os dados vêm da base pública da Receita Federal. "
                     + "O certificado A1 e o CSC entram depois, na Retaguarda.";
            }
        }

        public PaginaCnpjs(Assistente a) : base(a)
        {
            lista = new ListView();
            lista.Left = 8; lista.Top = 6; lista.Width = 580; lista.Height = 300;
            lista.View = View.Details; lista.FullRowSelect = true; lista.HideSelection = false;
            lista.MultiSelect = false; lista.Font = Ui.Fonte;
            lista.Columns.Add("CNPJ", 150); lista.Columns.Add("Nome fantasia", 230); lista.Columns.Add("Regime", 180);
            Controls.Add(lista);

            Button add = Ui.Botao(this, "Adicionar…", 600, 6, 110);
            Button alterar = Ui.Botao(this, "Alterar…", 600, 40, 110);
            Button remover = Ui.Botao(this, "Remover", 600, 74, 110);
            // A new entry reaches A.R.Cnpjs only when the dialog returns OK, so cancelling leaves
            // the collection untouched.
            add.Click += delegate
            {
                Cnpj c = new Cnpj();
                // Prefills city, state and municipality code so that a typical entry only needs
                // changes when they differ.
                c.Cidade = "Manaus"; c.Uf = "AM"; c.CodigoIbge = "1302603"; // desta loja
                if (DialogoCnpj.Editar(this, c, A.Amb.CnpjApi))
                {
                    A.R.Cnpjs.Add(c);
                    Listar();
                }
            };
            alterar.Click += delegate
            {
                // The dialog edits the selected object in place. The collection keeps the same
                // reference, so only the display needs refreshing. With nothing selected the click
                // does nothing.
                if (lista.SelectedIndices.Count == 1 && DialogoCnpj.Editar(this, A.R.Cnpjs[lista.SelectedIndices[0]], A.Amb.CnpjApi))
                    Listar();
            };
            // Double-clicking a row runs the same path as the Alterar button, including the
            // single-selection check.
            lista.DoubleClick += delegate { alterar.PerformClick(); };
            remover.Click += delegate
            {
                // Removes the entry immediately, with no confirmation, and then rebuilds the rows
                // so the indices stay aligned.
                if (lista.SelectedIndices.Count == 1) { A.R.Cnpjs.RemoveAt(lista.SelectedIndices[0]); Listar(); }
            };

            Ui.Nota(this, "Loja com mais de um CNPJ (por exemplo, dois no Simples e um no regime normal): cadastre "
                + "todos aqui. Sem internet, preencha à mão; o cadastro completo fica na Retaguarda, em Fiscal › "
                + "Empresas e CNPJ.", 8, 312, 700, 34);
            Listar();
        }

        /// <summary>
        /// Clears and refills every row. Columns are the formatted number, trade name and regime
        /// display name, matching the three headers set in the constructor.
        /// </summary>
        void Listar()
        {
            lista.Items.Clear();
            foreach (Cnpj c in A.R.Cnpjs)
                lista.Items.Add(new ListViewItem(new string[] { Util.FormatarCnpj(c.Numero), c.NomeFantasia, c.NomeDoRegime }));
        }

        /// <summary>
        /// The page cannot be left until at least one CNPJ exists; an empty list returns the
        /// blocking message.
        /// </summary>
        public override string Validar()
        {
            return A.R.Cnpjs.Count > 0 ? null : "Cadastre ao menos um CNPJ.";
        }
    }

    // Diálogo do CNPJ: número + Consultar + os campos fiscais. Guarda no objeto só se passar
    // pela validação.
    public sealed class DialogoCnpj : Form
    {
        /// <summary>
        /// The caller's entry, which is overwritten only when Guardar's validation passes. Until
        /// then all edits live in the text boxes.
        /// </summary>
        readonly Cnpj c;
        /// <summary>
        /// Base address passed through to ConsultaCnpj.Consultar on each lookup.
        /// </summary>
        readonly string apiBase;
        readonly TextBox numero, fantasia, razao, ie, rua, num, compl, bairro, cidade, uf, cep, ibge;
        readonly ComboBox regime;
        readonly Button consultar, ok;
        readonly Label situacao;

        /// <summary>
        /// Builds a fixed modal form, loads every field from the entry and wires Consultar to both
        /// its button and Enter in the number box.
        /// </summary>
        public DialogoCnpj(Cnpj c, string apiBase)
        {
            this.c = c;
            this.apiBase = apiBase;
            Text = "Empresa (CNPJ)"; Font = Ui.Fonte; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 392);

            numero = Ui.Linha(this, "CNPJ", 14, 10, 170, false);
            numero.Text = Util.FormatarCnpj(c.Numero);
            consultar = Ui.Botao(this, "Consultar", 192, 28, 96);
            consultar.Click += delegate { Consultar(); };
            // Enter in the number box is Consultar: marked as the box's own key, it never reaches
            // the form's accept button (Guardar).
            numero.PreviewKeyDown += delegate(object s, PreviewKeyDownEventArgs e) { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
            // SuppressKeyPress keeps the Enter from being typed or beeping once the lookup is
            // triggered.
            numero.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Consultar(); } };

            Ui.Rotulo(this, "Regime tributário (como na Receita)", 300, 10, 246, 18);
            regime = new ComboBox { Name = "regime", Left = 300, Top = 29, Width = 246, Font = Ui.Fonte, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(regime);
            // REGIMES rows are pairs of code and display name. The combo shows the names in table
            // order, so combo index i maps to REGIMES[i]. If no code matches c.Regime, nothing is
            // selected (index -1).
            foreach (string[] r in Cnpj.REGIMES)
            {
                regime.Items.Add(r[1]);
                if (r[0] == c.Regime) regime.SelectedIndex = regime.Items.Count - 1;
            }

            fantasia = Ui.Linha(this, "Nome fantasia", 14, 62, 262, false); fantasia.Text = c.NomeFantasia;
            razao = Ui.Linha(this, "Razão social", 284, 62, 262, false); razao.Text = c.RazaoSocial;
            ie = Ui.Linha(this, "Inscrição estadual", 14, 114, 170, false); ie.Text = c.InscricaoEstadual;
            cep = Ui.Linha(this, "CEP", 200, 114, 110, false); cep.Text = c.Cep;
            rua = Ui.Linha(this, "Rua / avenida", 14, 166, 400, false); rua.Text = c.Logradouro;
            num = Ui.Linha(this, "Número", 422, 166, 124, false); num.Text = c.NumeroDoEndereco;
            compl = Ui.Linha(this, "Complemento", 14, 218, 262, false); compl.Text = c.Complemento;
            bairro = Ui.Linha(this, "Bairro", 284, 218, 262, false); bairro.Text = c.Bairro;
            cidade = Ui.Linha(this, "Cidade", 14, 270, 262, false); cidade.Text = c.Cidade;
            // Forces the state abbreviation to at most two characters and uppercase while typing;
            // Guardar uppercases it again.
            uf = Ui.Linha(this, "UF", 284, 270, 50, false); uf.Text = c.Uf; uf.MaxLength = 2; uf.CharacterCasing = CharacterCasing.Upper;
            ibge = Ui.Linha(this, "Código IBGE do município (opcional)", 342, 270, 204, false); ibge.Text = c.CodigoIbge;

            // Status line for lookup progress, errors and the registry situation; its colour is
            // switched between grey and orange.
            situacao = Ui.Nota(this, "", 14, 316, 532, 30);

            ok = Ui.Botao(this, "Guardar", 350, 348, 94);
            Button cancelar = Ui.Botao(this, "Cancelar", 452, 348, 94);
            ok.Click += delegate { Guardar(); };
            cancelar.Click += delegate { DialogResult = DialogResult.Cancel; };
            // Enter anywhere except the number box triggers Guardar and Escape triggers Cancelar.
            // Cancelar only sets the result, so the entry is never touched.
            AcceptButton = ok; CancelButton = cancelar;
        }

        /// <summary>
        /// Checks the number locally, then runs the network lookup on a thread-pool thread so the
        /// form stays responsive. The result is marshalled back to the UI thread to fill the fields
        /// or show the error.
        /// </summary>
        void Consultar()
        {
            string cnpj = Util.SoDigitos(numero.Text);
            // Only the digits are checked, so a masked value such as a formatted CNPJ still passes
            // when its 14 digits are valid.
            if (!Util.CnpjValido(cnpj))
            {
                MessageBox.Show(this, "Digite o CNPJ completo (14 números) antes de consultar.",
                    "Consultar", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Disabling Consultar, Guardar and the number box stops a second lookup or a save
            // while results are still pending. Cancelar stays enabled, so the form can close
            // mid-lookup.
            Ocupado(true);
            situacao.ForeColor = Ui.Cinza;
            situacao.Text = "Consultando a base pública da Receita Federal…";
            string api = apiBase;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                ConsultaCnpj.Resultado r = null;
                string erro = null;
                // An installer failure keeps its own message, and any other exception is prefixed.
                // Either way the error is carried to the UI thread as text instead of escaping the
                // worker.
                try { r = ConsultaCnpj.Consultar(api, cnpj); }
                catch (FalhaDeInstalacao f) { erro = f.Message; }
                catch (Exception e) { erro = "Não consegui consultar o CNPJ: " + e.Message; }
                try
                {
                    // BeginInvoke queues the update on the UI thread, which owns the controls. If
                    // the form was closed during the lookup, the call throws and the catch below
                    // drops the result.
                    BeginInvoke(new Action(delegate
                    {
                        Ocupado(false);
                        if (erro != null)
                        {
                            situacao.ForeColor = Ui.Laranja;
                            situacao.Text = erro + " Preencha os dados à mão ou tente de novo.";
                            return;
                        }
                        Preencher(r);
                    }));
                }
                catch { /* janela já fechada: nada a fazer */ }
            });
        }

        /// <summary>
        /// Toggles the busy state. Every call with true is paired with a false from the UI-thread
        /// callback, whether the lookup succeeded or failed.
        /// </summary>
        void Ocupado(bool sim)
        {
            consultar.Enabled = !sim; ok.Enabled = !sim; numero.Enabled = !sim;
            Cursor = sim ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>
        /// Copies the looked-up data into the text boxes only, not into the entry, so the user can
        /// still correct it before Guardar. The number and state registration boxes are left as
        /// typed.
        /// </summary>
        void Preencher(ConsultaCnpj.Resultado r)
        {
            Cnpj d = r.Dados;
            fantasia.Text = d.NomeFantasia;
            razao.Text = d.RazaoSocial;
            cep.Text = d.Cep;
            rua.Text = d.Logradouro;
            num.Text = d.NumeroDoEndereco;
            compl.Text = d.Complemento;
            bairro.Text = d.Bairro;
            cidade.Text = d.Cidade;
            uf.Text = d.Uf;
            ibge.Text = d.CodigoIbge;
            // Selects the regime whose code matches the looked-up one. If none matches, the
            // previous selection stays.
            for (int i = 0; i < Cnpj.REGIMES.Length; i++)
                if (Cnpj.REGIMES[i][0] == d.Regime) regime.SelectedIndex = i;

            // A non-empty warning turns the status orange and is appended after the fixed text,
            // for example the situation followed by " " and the warning.
            situacao.ForeColor = r.Aviso.Length > 0 ? Ui.Laranja : Ui.Cinza;
            situacao.Text = "Dados da base pública da Receita Federal. Situação cadastral: " + r.Situacao
                + ". Confira o regime e complete a inscrição estadual."
                + (r.Aviso.Length > 0 ? " " + r.Aviso : "");
        }

        /// <summary>
        /// Builds a scratch entry from the form, normalising digit-only fields and trimming the
        /// rest, and validates it. Only a valid result is copied into the caller's entry and closes
        /// the dialog with OK.
        /// </summary>
        void Guardar()
        {
            Cnpj d = new Cnpj();
            d.Numero = Util.SoDigitos(numero.Text);
            // With no regime selected (index -1), Math.Max falls back to the first REGIMES row, so
            // the code is never read from an invalid index.
            d.Regime = Cnpj.REGIMES[Math.Max(0, regime.SelectedIndex)][0];
            d.NomeFantasia = fantasia.Text.Trim();
            d.RazaoSocial = razao.Text.Trim();
            d.InscricaoEstadual = ie.Text.Trim();
            d.Cep = Util.SoDigitos(cep.Text);
            d.Logradouro = rua.Text.Trim();
            d.NumeroDoEndereco = num.Text.Trim();
            d.Complemento = compl.Text.Trim();
            d.Bairro = bairro.Text.Trim();
            d.Cidade = cidade.Text.Trim();
            d.Uf = uf.Text.Trim().ToUpperInvariant();
            d.CodigoIbge = Util.SoDigitos(ibge.Text);

            // Each problem string is shown on its own line. Returning keeps the dialog open with
            // the typed values intact and leaves the caller's entry unchanged.
            List<string> problemas = d.Problemas();
            if (problemas.Count > 0)
            {
                MessageBox.Show(this, string.Join("\r\n", problemas.ToArray()), "Confira os dados",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Copia para o objeto do assistente (a lista dele mantém o mesmo objeto).
            c.Numero = d.Numero; c.Regime = d.Regime; c.NomeFantasia = d.NomeFantasia; c.RazaoSocial = d.RazaoSocial;
            c.InscricaoEstadual = d.InscricaoEstadual; c.Cep = d.Cep; c.Logradouro = d.Logradouro;
            c.NumeroDoEndereco = d.NumeroDoEndereco; c.Complemento = d.Complemento; c.Bairro = d.Bairro;
            c.Cidade = d.Cidade; c.Uf = d.Uf; c.CodigoIbge = d.CodigoIbge;
            // Setting DialogResult closes the modal form, and Editar then reports true.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shows the dialog modally over the owner and disposes it afterwards. It returns true only
        /// when Guardar accepted the data, which is the signal the CNPJ page uses to add or
        /// refresh.
        /// </summary>
        public static bool Editar(IWin32Window dono, Cnpj c, string apiBase)
        {
            using (DialogoCnpj d = new DialogoCnpj(c, apiBase)) return d.ShowDialog(dono) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Collects the owner's name, login, password and optional cashier PIN into A.R. The login
    /// named "suporte" is kept for the system administrator account described on the page.
    /// </summary>
    public sealed class PaginaDono : Pagina
    {
        readonly TextBox nome, acesso, senha, senha2, pin;

        public override string Titulo { get { return "Quem entra no sistema"; } }
        public override string Subtitulo
        {
            get { return "Só o proprietário define a senha aqui. Ela não fica no instalador: vai direto ao "
                    + "servidor da loja, que guarda só o resumo."; }
        }

        public PaginaDono(Assistente a) : base(a)
        {
            Ui.Rotulo(this, "Proprietário da loja", 8, 4, 400, 18).Font = Ui.Negrito;
            // Both password boxes start with any previously accepted password, so coming back to
            // this page still validates without retyping.
            nome = Ui.Linha(this, "Nome", 8, 26, 330, false); nome.Text = a.R.DonoNome;
            acesso = Ui.Linha(this, "Acesso (e-mail ou apelido, sem espaços)", 350, 26, 330, false); acesso.Text = a.R.DonoAcesso;
            senha = Ui.Linha(this, "Senha (mínimo 8 caracteres)", 8, 80, 216, true); senha.Text = a.R.DonoSenha;
            senha2 = Ui.Linha(this, "Repita a senha", 236, 80, 216, true); senha2.Text = a.R.DonoSenha;
            // MaxLength caps the PIN at 6 characters, which sets the upper bound that Validar's
            // message states.
            pin = Ui.Linha(this, "PIN do caixa (opcional)", 464, 80, 216, true); pin.Text = a.R.DonoPin; pin.MaxLength = 6;

            Ui.Rotulo(this, "Usuário da TORMENIA (administrador do sistema)", 8, 150, 500, 18).Font = Ui.Negrito;
            Ui.Nota(this, "O acesso \"suporte\" é criado sozinho e entra com a senha mestre da TORMENIA, que já vem "
                + "dentro deste instalador. Nenhuma senha dele é digitada aqui nem fica neste computador. "
                + "É com ele que a TORMENIA cadastra os caixas, as séries e a licença.",
                8, 170, 690, 48);
        }

        /// <summary>
        /// Name and login are stored in A.R before any check, so they persist even when the page is
        /// blocked. Password and PIN are stored only after every check passes.
        /// </summary>
        public override string Validar()
        {
            Respostas r = A.R;
            r.DonoNome = nome.Text.Trim(); r.DonoAcesso = acesso.Text.Trim();
            if (r.DonoNome.Length < 2) return "Informe o nome do proprietário.";
            // Both the name and the login need at least two characters after trimming, and the
            // login may not contain a space.
            if (r.DonoAcesso.Length < 2 || r.DonoAcesso.Contains(" ")) return "Informe o acesso do proprietário (e-mail ou apelido, sem espaços).";
            // Compared in lower case, so "Suporte" or "SUPORTE" is rejected too.
            if (r.DonoAcesso.ToLowerInvariant() == "suporte") return "O acesso \"suporte\" é do usuário da TORMENIA; escolha outro para o proprietário.";
            if (senha.Text.Length < 8) return "A senha do proprietário precisa ter ao menos 8 caracteres.";
            if (senha.Text != senha2.Text) return "As duas senhas do proprietário não são iguais.";
            // An empty PIN is allowed. Otherwise it needs 4 to 6 characters and must equal its
            // digits-only form: "1234" passes, while "12a4" fails because its digits give "124".
            if (pin.Text.Length > 0 && (pin.Text.Length < 4 || Util.SoDigitos(pin.Text) != pin.Text))
                return "O PIN do caixa tem de 4 a 6 números (ou fica em branco).";

            r.DonoSenha = senha.Text; r.DonoPin = pin.Text;
            return null;
        }
    }

    /// <summary>
    /// Gathers the backup data folder, the vault recovery file and its password for restoring a
    /// store. It serves two cases chosen by A.Escolha, which change only the texts and the note
    /// shown.
    /// </summary>
    public sealed class PaginaRecuperar : Pagina
    {
        readonly TextBox pasta, arquivo, senha;

        /// <summary>
        /// True when restoring onto a server whose store was reset; false for moving the store to
        /// this computer.
        /// </summary>
        bool Zerada { get { return A.Escolha == "zerado-recuperar"; } }

        public override string Titulo
        {
            get
            {
                return Zerada ? "Recuperar uma cópia neste servidor"
                              : "Recuperar a loja neste computador";
            }
        }
        public override string Subtitulo
        {
            get
            {
                return Zerada
                    ? "A loja deste servidor foi zerada. A cópia escolhida volta a ser a loja daqui; o "
                      + "serviço do Windows continua o mesmo."
                    : "Use quando o computador do servidor não puder mais ser usado. Este computador passa "
                      + "a ser o servidor da loja.";
            }
        }

        public PaginaRecuperar(Assistente a) : base(a)
        {
            pasta = Ui.Linha(this, "Pasta da cópia de segurança dos dados (norlatia-copia-…)", 8, 6, 560, false);
            pasta.Text = a.R.PastaCopia;
            Button pa = Ui.Botao(this, "Procurar…", 580, 24, 110);
            pa.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "Pasta da cópia de segurança dos dados"; f.ShowNewFolderButton = false;
                    if (f.ShowDialog(this) == DialogResult.OK) pasta.Text = f.SelectedPath;
                }
            };

            arquivo = Ui.Linha(this, "Arquivo da cópia de recuperação do cofre (.yrec)", 8, 62, 560, false);
            arquivo.Text = a.R.ArquivoRecuperacao;
            Button ar = Ui.Botao(this, "Procurar…", 580, 80, 110);
            ar.Click += delegate
            {
                using (OpenFileDialog f = new OpenFileDialog())
                {
                    f.Filter = "Cópia de recuperação do cofre (*.yrec)|*.yrec|Todos os arquivos|*.*";
                    if (f.ShowDialog(this) == DialogResult.OK) arquivo.Text = f.FileName;
                }
            };

            senha = Ui.Linha(this, "Senha de recuperação", 8, 118, 300, true);
            senha.Text = a.R.SenhaRecuperacao;

            // The note is chosen once, at construction, so it reflects A.Escolha at the moment
            // this page is created.
            if (a.Escolha == "zerado-recuperar")
                Ui.Nota(this, "O servidor fica parado durante a recuperação. Ficam como estão, sem nada por "
                    + "cima: os registros (logs), a pasta do zerar (a cópia e o pacote de XML), a loja de "
                    + "antes de zerar e a memória da numeração.\r\n"
                    + "O que foi vendido depois desta cópia não volta. Se a recuperação falhar, o que chegou "
                    + "fica guardado de lado e a loja continua zerada.", 8, 176, 690, 70);
            else
                Ui.Nota(this, "Antes de continuar: dê a este computador o MESMO IP fixo (e o mesmo nome na rede) do "
                    + "servidor antigo — os caixas procuram o servidor por ele.\r\n"
                    + "O que foi vendido depois da última cópia de segurança não volta. O servidor antigo não deve "
                    + "voltar a ser ligado na rede com esta mesma loja.", 8, 176, 690, 70);
        }

        /// <summary>
        /// All three answers are saved to A.R before checking, so the typed values are kept when
        /// the page is blocked.
        /// </summary>
        public override string Validar()
        {
            Respostas r = A.R;
            r.PastaCopia = pasta.Text.Trim();
            r.ArquivoRecuperacao = arquivo.Text.Trim();
            r.SenhaRecuperacao = senha.Text;
            // A folder counts as a backup only if it contains config\store-node.json; any other
            // folder, or an empty path, is rejected.
            if (r.PastaCopia.Length == 0 || !File.Exists(Path.Combine(r.PastaCopia, "config", "store-node.json")))
                return "Escolha a pasta da cópia de segurança dos dados (a pasta norlatia-copia-… que tem dentro as pastas config, dados e cofre).";
            if (r.ArquivoRecuperacao.Length == 0 || !File.Exists(r.ArquivoRecuperacao))
                return "Escolha o arquivo da cópia de recuperação do cofre (.yrec).";
            // The password is taken as typed, without trimming; only emptiness is checked here.
            if (r.SenhaRecuperacao.Length == 0) return "Digite a senha de recuperação.";
            return null;
        }
    }

    /// <summary>
    /// Lets the user pick one of the folders saved by a store reset. The chosen full path goes into
    /// A.PastaDaFerramenta.
    /// </summary>
    public sealed class PaginaVoltarZerar : Pagina
    {
        readonly ComboBox lista;
        readonly List<string> pastas;

        public override string Titulo { get { return "Voltar a loja de antes de zerar"; } }
        public override string Subtitulo
        {
            get { return "Desfaz o Zerar tudo neste computador. Use se a loja foi zerada por engano, antes de a loja "
                       + "nova começar."; }
        }

        public PaginaVoltarZerar(Assistente a) : base(a)
        {
            // Combo index i corresponds to pastas[i], because items are added in the same order
            // and never sorted.
            pastas = a.Amb.AntesDeZerar;
            Ui.Rotulo(this, "Loja guardada pelo zerar", 8, 6, 700, 18);
            lista = new ComboBox { Name = "antes", Left = 8, Top = 25, Width = 460, Font = Ui.Fonte,
                DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(lista);
            foreach (string p in pastas) lista.Items.Add(Nome(p));
            // The first saved store is preselected. With none, the index stays -1 and Validar
            // blocks the page.
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
            Ui.Nota(this, "Volta inteira, do jeito que estava na hora do zerar: vendas, cadastros, a configuração, "
                + "o cofre e os certificados. As pastas são movidas de volta — nada é copiado por cima nem apagado.\r\n"
                + "O cofre é protegido por este mesmo computador: abre sem a cópia de recuperação. Em outro "
                + "computador, use \"Recuperar uma cópia\".", 8, 60, 690, 64);
            Ui.Nota(this, "Ficam como estão: a pasta do zerar (a cópia e o pacote de XML) e a memória da numeração.\r\n"
                + "O que foi feito depois do zerar não existe nesta loja. O zerar tirou a licença: confira em "
                + "Equipe e acesso, na Retaguarda. O pareamento de antes dos caixas volta a valer.", 8, 128, 690, 64).ForeColor = Ui.Laranja;
        }

        /// <summary>
        /// Turns a folder name into a label with the reset time. It needs the name to start with
        /// "antes-de-zerar-" followed by a yyyyMMdd-HHmmss stamp.
        /// </summary>
        static string Nome(string pasta)
        {
            string n = Path.GetFileName(pasta);
            string t = n.Substring("antes-de-zerar-".Length);   // aaaammdd-HHmmss
            // Offsets into the stamp: 0–3 year, 4–5 month, 6–7 day, the dash at 8, 9–10 hour,
            // 11–12 minute. The label shows day/month/year and hour:minute, and the seconds are
            // dropped.
            return n + " — zerada em " + t.Substring(6, 2) + "/" + t.Substring(4, 2) + "/" + t.Substring(0, 4)
                + " às " + t.Substring(9, 2) + ":" + t.Substring(11, 2);
        }

        public override string Validar()
        {
            if (lista.SelectedIndex < 0) return "Não há loja de antes de zerar neste servidor.";
            // Stores the full path, not the label shown in the combo.
            A.PastaDaFerramenta = pastas[lista.SelectedIndex];
            return null;
        }
    }

    /// <summary>
    /// Asks where to write the data backup. The wizard's action button reads "Copiar", and the
    /// folder goes into A.PastaDaFerramenta.
    /// </summary>
    public sealed class PaginaCopia : Pagina
    {
        readonly TextBox pasta;

        public override string Titulo { get { return "Cópia de segurança dos dados"; } }
        public override string Subtitulo { get { return "O servidor fica parado durante a cópia (de alguns segundos a poucos minutos). Prefira fazer com a loja fechada."; } }
        public override string TextoDoAvancar { get { return "Copiar"; } }

        public PaginaCopia(Assistente a) : base(a)
        {
            pasta = Ui.Linha(this, "Pasta para a cópia (por exemplo, o pendrive E:\\)", 8, 6, 560, false);
            // Starts from any folder already held in PastaDaFerramenta, the same field that the
            // vault page and the undo-reset page write.
            pasta.Text = a.PastaDaFerramenta ?? "";
            Button b = Ui.Botao(this, "Procurar…", 580, 24, 110);
            b.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "Onde gravar a cópia de segurança";
                    if (f.ShowDialog(this) == DialogResult.OK) pasta.Text = f.SelectedPath;
                }
            };
            Ui.Nota(this, "Em branco, a cópia fica neste computador, em " + a.Amb.Copias + ".\r\n"
                + "Esta cópia volta os dados NESTE computador. Para outro computador é preciso também a "
                + "cópia de recuperação do cofre.", 8, 62, 690, 60);
        }

        /// <summary>
        /// A blank folder is accepted, and the note says the backup then goes to the default copies
        /// folder. A non-blank folder must already exist.
        /// </summary>
        public override string Validar()
        {
            A.PastaDaFerramenta = pasta.Text.Trim();
            if (A.PastaDaFerramenta.Length > 0 && !Directory.Exists(A.PastaDaFerramenta))
                return "A pasta informada não existe.";
            return null;
        }
    }

    /// <summary>
    /// Asks for a folder on removable media and a recovery password of at least 12 characters for
    /// the vault recovery copy. Both go into the wizard's tool fields.
    /// </summary>
    public sealed class PaginaCofre : Pagina
    {
        readonly TextBox pasta, senha, senha2;

        public override string Titulo { get { return "Cópia de recuperação do cofre"; } }
        public override string Subtitulo { get { return "Com ela e a cópia de segurança dos dados, a loja volta a funcionar em outro computador se este quebrar."; } }
        public override string TextoDoAvancar { get { return "Gravar"; } }

        public PaginaCofre(Assistente a) : base(a)
        {
            pasta = Ui.Linha(this, "Pasta do pendrive (fora deste computador)", 8, 6, 560, false);
            pasta.Text = a.PastaDaFerramenta ?? "";
            Button b = Ui.Botao(this, "Procurar…", 580, 24, 110);
            b.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "Onde gravar a cópia de recuperação do cofre";
                    if (f.ShowDialog(this) == DialogResult.OK) pasta.Text = f.SelectedPath;
                }
            };

            senha = Ui.Linha(this, "Senha de recuperação (mínimo 12 caracteres)", 8, 62, 270, true);
            senha2 = Ui.Linha(this, "Repita a senha", 290, 62, 270, true);
            Ui.Rotulo(this, "A senha é só do proprietário e não fica guardada em lugar nenhum. Sem ela "
                + "o arquivo não abre, e não há como recuperá-la.", 8, 122, 690, 36).ForeColor = Ui.Laranja;
            Ui.Nota(this, "Guarde a senha num lugar e o pendrive em outro, os dois fora do servidor. Basta fazer "
                + "uma vez; a cópia de segurança avisa se esta cópia ficar velha.", 8, 160, 690, 36);
        }

        /// <summary>
        /// Unlike the backup page, this page requires a folder, and it must exist. The folder is
        /// stored in A even when a later check fails.
        /// </summary>
        public override string Validar()
        {
            A.PastaDaFerramenta = pasta.Text.Trim();
            if (A.PastaDaFerramenta.Length == 0 || !Directory.Exists(A.PastaDaFerramenta))
                return "Escolha a pasta do pendrive.";
            // Only the first box is length-checked; the second must match it exactly, with no
            // trimming on either.
            if (senha.Text.Length < 12) return "A senha de recuperação precisa ter ao menos 12 caracteres.";
            if (senha.Text != senha2.Text) return "As duas senhas não são iguais.";
            // The password reaches A only after every check has passed.
            A.SenhaDaFerramenta = senha.Text;
            return null;
        }
    }
}
