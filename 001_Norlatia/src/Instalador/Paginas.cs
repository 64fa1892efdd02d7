/*
 * Builds the first pages of a Windows Forms installer wizard on top of a shared Ui helper that
 * fixes fonts and colours, creates absolutely positioned labels, fields and buttons, and snapshots
 * a window. Each Pagina receives the Assistente: it reads the detected environment from A.Amb and
 * writes the user's decisions into A.R. The wizard calls Entrar whenever a page comes to the front
 * and Validar before leaving it; a non-null message keeps the user on the page. PaginaInicio turns
 * the chosen option into the operation, model and programs. PaginaLicenca reads A.R.Cnpjs and
 * A.R.TemPdv to check the cloud contract, and PaginaLoja fills the shop and network fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Norlatia.Instalador
{
    // Ponto único de aparência, para as páginas todas saírem iguais.
    internal static class Ui
    {
        /// <summary>
        /// These fonts are shared static instances, created once and not disposed here, so every
        /// control that uses them points at the same objects.
        /// </summary>
        public static readonly Font Fonte = new Font("Segoe UI", 9.5F);
        public static readonly Font Negrito = new Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
        public static readonly Font Pequena = new Font("Segoe UI", 8.5F);
        public static readonly Color Verde = Color.FromArgb(0x0E, 0x6E, 0x5C);
        public static readonly Color Cinza = Color.FromArgb(0x56, 0x63, 0x5F);
        public static readonly Color Laranja = Color.FromArgb(0xC2, 0x60, 0x0E);

        /// <summary>
        /// Adds the label to pai before returning it, so callers can restyle it afterwards, as Nota
        /// and several pages do.
        /// </summary>
        public static Label Rotulo(Control pai, string texto, int x, int y, int w, int h)
        {
            var r = new Label { Text = texto, Left = x, Top = y, Width = w, Height = h, Font = Fonte };
            pai.Controls.Add(r);
            return r;
        }

        /// <summary>
        /// Reuses Rotulo and then swaps in the smaller font and the grey colour.
        /// </summary>
        public static Label Nota(Control pai, string texto, int x, int y, int w, int h)
        {
            var r = Rotulo(pai, texto, x, y, w, h);
            r.Font = Pequena;
            r.ForeColor = Cinza;
            return r;
        }

        /// <summary>
        /// With senha true the typed characters are masked; the height is left to the TextBox
        /// default for the font.
        /// </summary>
        public static TextBox Campo(Control pai, int x, int y, int w, bool senha)
        {
            var c = new TextBox { Left = x, Top = y, Width = w, Font = Fonte, UseSystemPasswordChar = senha };
            pai.Controls.Add(c);
            return c;
        }

        public static Button Botao(Control pai, string texto, int x, int y, int w)
        {
            // The button's Name is set to its caption, so the visible text doubles as the
            // control's lookup name; the height is fixed at 28.
            var b = new Button { Text = texto, Name = texto, Left = x, Top = y, Width = w, Height = 28, Font = Fonte, FlatStyle = FlatStyle.System };
            pai.Controls.Add(b);
            return b;
        }

        // Foto da janela com tudo o que tem dentro. No Mono o DrawToBitmap desenha só o próprio
        // controle, sem os filhos: lá cada controle é desenhado por cima, no seu lugar.
        public static void Foto(Control janela, Bitmap bmp)
        {
            // On .NET this call already paints the children, so the method returns right after it.
            janela.DrawToBitmap(bmp, new Rectangle(0, 0, janela.Width, janela.Height));
            // Mono is recognised by the presence of the Mono.Runtime type.
            if (Type.GetType("Mono.Runtime") == null) return;
            // PointToScreen gives the screen position of the client area, and subtracting the
            // window's Left/Top leaves the border and title offset inside bmp, where the client
            // controls must land.
            Point o = janela.PointToScreen(Point.Empty);
            using (Graphics g = Graphics.FromImage(bmp)) Desenhar(janela, g, new Point(o.X - janela.Left, o.Y - janela.Top));
        }

        /// <summary>
        /// Recursive: paints c alone into a scratch bitmap, pastes it at offset o, then repeats for
        /// each visible child at o plus the child's Left/Top. The scratch size is clamped to at
        /// least 1x1 because a Bitmap cannot have a zero dimension.
        /// </summary>
        private static void Desenhar(Control c, Graphics g, Point o)
        {
            using (Bitmap b = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height)))
            {
                c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                g.DrawImage(b, o.X, o.Y);
            }
            // Com os implícitos do Mono, fora de Controls: os itens e o cabeçalho de uma ListView.
            Control[] filhos = (Control[])typeof(Control.ControlCollection).GetMethod("GetAllControls", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c.Controls, null);
            // Index 0 of a control collection is the front of the z-order, so walking from the
            // last index paints back to front and front controls end up on top. Hidden children
            // are skipped together with their whole subtree.
            for (int i = filhos.Length - 1; i >= 0; i--)
                if (filhos[i].Visible) Desenhar(filhos[i], g, new Point(o.X + filhos[i].Left, o.Y + filhos[i].Top));
        }

        // Rótulo com o campo embaixo, para os formulários ficarem certos sem contas à mão.
        public static TextBox Linha(Control pai, string rotulo, int x, int y, int w, bool senha)
        {
            // The label is 18 px tall and the field starts at y + 19, so each row takes about 56
            // px; callers step by that amount (6, then 62).
            Rotulo(pai, rotulo, x, y, w, 18);
            var c = Campo(pai, x, y + 19, w, senha);
            // The field is named after its caption text, which identifies it among the page's
            // controls.
            c.Name = rotulo;
            return c;
        }
    }

    // Uma página do assistente.
    public abstract class Pagina : UserControl
    {
        /// <summary>
        /// The shared wizard object: pages read the environment from A.Amb and leave their results
        /// in A.R and A.Escolha for the pages that follow.
        /// </summary>
        protected readonly Assistente A;

        protected Pagina(Assistente a)
        {
            A = a;
            Font = Ui.Fonte;
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;
        }

        /// <summary>
        /// PaginaInicio computes these on every read from A.Amb instead of storing them.
        /// </summary>
        public abstract string Titulo { get; }
        public abstract string Subtitulo { get; }

        // Algumas páginas podem trocar o texto do botão.
        public virtual string TextoDoAvancar { get { return "Avançar >"; } }

        // Mensagem de erro amigável, ou null se pode avançar. Roda antes de trocar de página.
        public virtual string Validar()
        {
            // By default a page has nothing to check and always lets the user advance.
            return null;
        }

        // Roda toda vez que a página vira a da frente: recalcula o que depende das anteriores.
        public virtual void Entrar()
        {
        }
    }

    /// <summary>
    /// Offers only the options that fit the state found in A.Amb, each as a radio button tagged
    /// with a key. Two checkboxes for extra programs show or hide, and take defaults, according to
    /// the chosen key. Validar translates that key into A.Escolha and the fields of A.R.
    /// </summary>
    public sealed class PaginaInicio : Pagina
    {
        readonly CheckBox retaguarda;
        readonly CheckBox pdv;
        /// <summary>
        /// These flags are set only by user clicks; setting Checked in code does not raise Click.
        /// Once the user has touched a checkbox, AoEscolher stops overwriting its state.
        /// </summary>
        bool mexeuNaRetaguarda;
        bool mexeuNoPdv;
        /// <summary>
        /// Kept in creation order; the first entry is the option checked by default.
        /// </summary>
        readonly List<RadioButton> opcoes = new List<RadioButton>();

        public override string Titulo
        {
            get
            {
                var amb = A.Amb;
                // The checks follow the same priority as the constructor's branches (updater,
                // interrupted wipe, wiped shop, installed server or configured shop), so the title
                // always matches the options shown.
                if (amb.Atualizador)
                    return amb.ServidorInstalado || amb.ProgramasInstalados ? "Atualizar esta loja" : "Nada para atualizar neste computador";
                if (amb.Zerando) return "O servidor está terminando um zerar";
                if (amb.LojaZerada) return "A loja deste servidor foi zerada";
                return amb.ServidorInstalado || amb.LojaConfigurada ? "Este computador já tem o servidor da loja" : "Como este computador vai trabalhar?";
            }
        }

        public override string Subtitulo
        {
            get
            {
                var amb = A.Amb;
                if (amb.Atualizador)
                    return "Este é o atualizador: troca só os programas de uma loja já instalada. Dados, banco, cofre e pareamento não são tocados.";
                if (amb.Zerando)
                    return "Um Zerar tudo foi interrompido e ainda não terminou. Por enquanto não dá para mexer na loja deste servidor.";
                if (amb.LojaZerada)
                    return "O servidor da loja continua instalado e espera uma loja (Retaguarda › Suporte › Zerar tudo). Escolha como ela volta.";
                return amb.ServidorInstalado || amb.LojaConfigurada
                    ? "Escolha o que fazer."
                    : "Escolha o modelo de instalação. Dá para instalar os outros computadores depois, com este mesmo arquivo.";
            }
        }

        public PaginaInicio(Assistente a) : base(a)
        {
            // This is a vertical cursor captured by the lambda. Each option advances it by 56 px,
            // so the checkboxes end up right below the last option: with five options, y = 2 +
            // 5·56 = 282 and the checkboxes sit at 286.
            var y = 2;
            Action<string, string, string> opcao = (chave, titulo, descricao) =>
            {
                // The key is stored in Tag; the CheckedChanged handler and Validar read it back
                // from there.
                var r = new RadioButton { Text = titulo, Name = "opcao-" + chave, Tag = chave, Left = 8, Top = y, Width = 690, Height = 22, Font = Ui.Negrito };
                Controls.Add(r);
                opcoes.Add(r);
                Ui.Nota(this, descricao, 27, y + 21, 680, 32);
                y += 56;
                // CheckedChanged fires for the radio being cleared as well as for the one being
                // set, so only the newly checked one calls AoEscolher.
                r.CheckedChanged += (s, e) => { if (r.Checked) AoEscolher((string)r.Tag); };
            };

            var amb = a.Amb;
            if (amb.Atualizador)
            {
                // Exe de atualizador: a única coisa deste arquivo é trocar os programas.
                if (amb.ServidorInstalado)
                    opcao("atualizar", "Atualizar para a versão deste atualizador",
                        "Troca só os programas: o servidor da loja e, neste computador, o PDV e a Retaguarda. Os dados são copiados antes e a versão anterior fica guardada. Os caixas ficam sem servidor por alguns minutos.");
                else if (amb.ProgramasInstalados)
                    opcao("atualizar", "Atualizar os programas deste computador",
                        "Troca só o miolo do PDV e da Retaguarda instalados; o motor de tela é reaproveitado. O pareamento continua valendo.");
                else
                {
                    // This branch adds no option, so opcoes stays empty and Validar returns the
                    // matching message instead of advancing.
                    var nao = Ui.Nota(this, "Este computador não tem o YANDÉ Commerce instalado. Este arquivo é só o atualizador: para instalar, recuperar a loja ou acrescentar programas, use o instalador completo (NORLATIA-Instalador.exe).", 8, 4, 690, 60);
                    nao.ForeColor = Ui.Laranja; nao.Font = Ui.Fonte;
                }
            }
            else if (amb.Zerando)
            {
                // Um zerar interrompido ainda não terminou: não dá para mexer na loja.
                var espera = Ui.Nota(this, Motor.ZERANDO, 8, 4, 690, 60);
                // Same as above: there are no options here, so Validar answers with Motor.ZERANDO.
                espera.ForeColor = Ui.Laranja; espera.Font = Ui.Fonte;
            }
            else if (amb.LojaZerada)
            {
                // Zerar tudo pelo suporte, com o servidor continuando instalado: escolhe como a loja volta.
                opcao("zerado-configurar", "Configurar a loja do zero",
                    "Cadastra a loja de novo neste servidor: CNPJs, licença, loja e proprietário. Depois liga o servidor da loja e liga a ela os programas deste computador.");
                opcao("zerado-recuperar", "Recuperar uma cópia de segurança neste servidor",
                    "Traz a cópia dos dados (pasta norlatia-copia-…) e as chaves do cofre (.yrec). A pasta do zerar, a loja de antes e a memória da numeração ficam como estão.");
                // Going back to the shop from before the wipe is offered only when AntesDeZerar
                // has at least one entry.
                if (amb.AntesDeZerar.Count > 0)
                    opcao("zerado-voltar", "Voltar a loja de antes de zerar",
                        "Desfaz o Zerar tudo neste computador: a loja guardada em antes-de-zerar-… volta a ser a loja deste servidor. O cofre abre aqui mesmo, sem a cópia de recuperação.");
            }
            else if (amb.ServidorInstalado)
            {
                // Exe completo num computador que já tem o servidor: atualizar vem primeiro,
                // porque a primeira opção é a marcada por padrão.
                opcao("atualizar", "Atualizar para a versão deste instalador",
                    "Copia os dados antes, guarda a versão anterior e troca o servidor e os programas deste computador. Os caixas ficam sem servidor por alguns minutos.");
                opcao("aprovar", "Aprovar um computador (pareamento)",
                    "Um caixa ou uma Retaguarda nova está mostrando um código de 6 números e esperando a aprovação do servidor.");
                opcao("copia", "Cópia de segurança dos dados",
                    "Copia os dados da loja para um pendrive ou outra pasta. O servidor fica parado durante a cópia.");
                opcao("cofre", "Cópia de recuperação do cofre",
                    "Grava num pendrive as chaves do cofre, protegidas por uma senha só do proprietário. É o que permite montar a loja em outro computador se este quebrar.");
                opcao("programas", "Instalar os programas neste computador",
                    "Acrescenta o PDV ou a Retaguarda a este servidor (por exemplo, quando ele também passa a ser caixa).");
            }
            else if (amb.LojaConfigurada)
            {
                // A loja existe, o serviço do Windows não.
                opcao("servico", "Concluir a instalação do servidor",
                    "A loja já foi configurada neste computador, mas o serviço do Windows não está instalado. Instala o serviço e liga o servidor.");
            }
            else
            {
                // Limpo, mas com os programas já no computador: "Atualizar" vem primeiro,
                // porque a primeira opção é a marcada por padrão.
                if (amb.ProgramasInstalados)
                    opcao("atualizar", "Atualizar os programas deste computador",
                        "Troca o PDV e a Retaguarda instalados pela versão deste instalador. O pareamento continua valendo.");
                opcao("completo", "Servidor e caixa neste computador",
                    "Para a loja com um computador só, ou quando o caixa principal também é o servidor. Instala o servidor da loja, o PDV e a Retaguarda.");
                opcao("servidor", "Servidor dedicado",
                    "Este computador fica só como servidor da loja (com a Retaguarda, se quiser). Os caixas ficam em outros computadores.");
                opcao("caixa", "Só caixa",
                    "Este computador é um caixa (PDV). O servidor da loja já está instalado em outro computador da rede.");
                opcao("recuperar", "Recuperar a loja neste computador",
                    "O computador do servidor quebrou. Precisa da cópia de segurança dos dados, do arquivo da cópia de recuperação do cofre (.yrec) e da senha de recuperação.");
            }

            // Created hidden and below the options; AoEscolher decides when it appears.
            pdv = new CheckBox { Name = "pdv", Text = "Este computador também é caixa: instalar o PDV", Left = 8, Top = y + 4, Width = 340, Height = 22, Font = Ui.Fonte, Visible = false };
            pdv.Click += (s, e) => { mexeuNoPdv = true; };
            Controls.Add(pdv);
            // Starts checked, so the back-office program is proposed by default wherever it is
            // offered.
            retaguarda = new CheckBox { Name = "retaguarda", Text = "Instalar também a Retaguarda neste computador", Left = 356, Top = y + 4, Width = 340, Height = 22, Font = Ui.Fonte, Checked = true, Visible = false };
            retaguarda.Click += (s, e) => { mexeuNaRetaguarda = true; };
            Controls.Add(retaguarda);

            // This restores the choice already made when the page is built again. It must run
            // after both checkboxes exist, because checking a radio calls AoEscolher, which uses
            // them. If A.Escolha names an option that is not offered now, nothing gets checked and
            // Validar asks the user to choose.
            foreach (RadioButton r in opcoes)
                if ((string)r.Tag == a.Escolha) r.Checked = true;
            if (a.Escolha == null && opcoes.Count > 0) opcoes[0].Checked = true;

            // As novidades da versão: só no atualizador e quando há o que descrever.
            var texto = Programa.TextoDasNovidades(A.Amb);
            // The release notes box appears only in the updater, only when some option exists and
            // only when there is text.
            if (A.Amb.Atualizador && opcoes.Count > 0 && texto.Length > 0)
            {
                // The box fills the space down to 330 px, with a minimum of 80. With one option, y
                // = 58, so top = 66 and the height is 264; once top reaches 250, the height stays
                // at 80.
                var top = y + 8;
                var blocoNovidades = new TextBox
                {
                    Name = "novidades", Left = 8, Top = top, Width = 704,
                    Height = Math.Max(80, 330 - top), Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical, Font = Ui.Fonte,
                    BackColor = SystemColors.Window, TabStop = false
                };
                blocoNovidades.Text = texto;
                // Places the caret at the start with nothing selected.
                blocoNovidades.Select(0, 0);
                Controls.Add(blocoNovidades);
            }
        }

        void AoEscolher(string chave)
        {
            // The PDV checkbox is shown only for recuperar and programas. The back-office checkbox
            // is shown for servidor, caixa, recuperar and programas. For completo both stay
            // hidden, because Validar turns both programs on anyway.
            pdv.Visible = chave == "recuperar" || chave == "programas";
            retaguarda.Visible = chave == "servidor" || chave == "caixa" || chave == "recuperar" || chave == "programas";
            // Unless the user has clicked them, the defaults are: PDV checked only for programas,
            // and back office checked for every key except caixa. Picking caixa then servidor
            // therefore leaves back office unchecked, then checked again.
            if (!mexeuNoPdv) pdv.Checked = chave == "programas";
            if (!mexeuNaRetaguarda) retaguarda.Checked = chave != "caixa";
        }

        public override string Validar()
        {
            string chave = null;
            // The radios share one parent, so at most one is checked. The key stays null when no
            // option exists or none was restored.
            foreach (RadioButton o in opcoes) if (o.Checked) chave = (string)o.Tag;
            if (chave == null)
            {
                if (A.Amb.Atualizador) return "Este computador não tem o YANDÉ Commerce instalado: use o instalador completo (NORLATIA-Instalador.exe).";
                if (A.Amb.Zerando)
                    return Motor.ZERANDO;
                return "Escolha uma opção.";
            }
            A.Escolha = chave;
            var r = A.R;
            // recuperar, atualizar and the zerado-* keys pass through unchanged. Every other key
            // (completo, servidor, caixa, programas, aprovar, copia, cofre, servico) becomes
            // "instalar".
            r.Operacao = chave == "recuperar" ? "recuperar" : chave == "atualizar" ? "atualizar" : chave.StartsWith("zerado-") ? chave : "instalar";
            // caixa and programas map to Caixa; servidor and recuperar map to Servidor; everything
            // else maps to Completo.
            r.Modelo = chave == "caixa" || chave == "programas" ? Modelo.Caixa : chave == "servidor" || chave == "recuperar" ? Modelo.Servidor : Modelo.Completo;
            // Only a visible checkbox counts. After programas checks the PDV box, switching to
            // servidor hides it, and Pdv becomes false despite the stale tick.
            r.Pdv = chave == "caixa" || chave == "completo" || (pdv.Visible && pdv.Checked);
            r.Retaguarda = chave == "completo" || (retaguarda.Visible && retaguarda.Checked);
            // Zerar tudo: configurar num computador que já tinha o PDV fica completo de novo;
            // sem ele, servidor dedicado. Voltar e recuperar não mexem nos programas.
            if (chave.StartsWith("zerado-"))
            {
                // The wipe keys override the values above based on what is already installed. For
                // example, zerado-configurar on a machine with the PDV folder gives Completo with
                // Pdv true, while zerado-voltar always gives Servidor with no programs.
                bool temPdv = A.Amb.TemPrograma(Motor.PASTA_PDV);
                r.Modelo = chave == "zerado-configurar" && temPdv ? Modelo.Completo : Modelo.Servidor;
                r.Pdv = chave == "zerado-configurar" && temPdv;
                r.Retaguarda = chave == "zerado-configurar" && A.Amb.TemPrograma(Motor.PASTA_RETAGUARDA);
            }
            // Only programas requires a program: the other keys either set them or do not install
            // any.
            if (chave == "programas" && !r.Pdv && !r.Retaguarda) return "Marque o PDV, a Retaguarda ou os dois.";
            return null;
        }
    }

    /// <summary>
    /// Queries, on the first Entrar, the contract for the first CNPJ in A.R.Cnpjs and shows its
    /// slot counts. It then decides whether a PDV may be installed, possibly through an extra slot
    /// unlocked by the master password. The last result is kept in contrato or erro for Validar.
    /// </summary>
    public sealed class PaginaLicenca : Pagina
    {
        // Capturas de tela do manual: mostra o contrato sem vaga livre.
        public static bool CapturaSemVaga;

        public override string Titulo { get { return "Licença da YANDÉ"; } }
        public override string Subtitulo
        {
            get
            {
                return "O CNPJ localiza o contrato na nuvem da YANDÉ. Cada caixa instalado desconta uma vaga; sem vaga livre, o caixa não é instalado.";
            }
        }

        readonly Label situacao;
        readonly TextBox vagas;
        readonly Button consultar;
        readonly Label nota;
        readonly CheckBox extra;
        readonly Label rotuloSenha;
        readonly TextBox senha;
        /// <summary>
        /// Entrar queries only once; after that, new queries come only from the button.
        /// </summary>
        bool consultou;
        /// <summary>
        /// Both are cleared at the start of each query, so while a query is running Validar sees
        /// neither a contract nor an error.
        /// </summary>
        Nuvem.Contrato contrato;
        string erro;

        public PaginaLicenca(Assistente a) : base(a)
        {
            // The caption is built once, from the CNPJ list as it is at construction time, while
            // Consultar reads the list again on every call.
            Ui.Rotulo(this, "CNPJ do contrato: " + (a.R.Cnpjs.Count > 0 ? Util.FormatarCnpj(a.R.Cnpjs[0].Numero) : "(nenhum)"), 8, 6, 500, 20).Font = Ui.Negrito;
            vagas = new TextBox { Name = "vagas", Left = 8, Top = 32, Width = 704, Height = 140, Multiline = true, ReadOnly = true, Font = Ui.Fonte, BackColor = SystemColors.Window, TabStop = false };
            Controls.Add(vagas);
            situacao = Ui.Nota(this, "", 8, 180, 704, 40);
            consultar = Ui.Botao(this, "Consultar de novo", 8, 226, 160);
            consultar.Click += (s, e) => Consultar();
            nota = Ui.Nota(this, "Sem resposta da nuvem agora, a instalação segue e a licença é ativada depois, pela Retaguarda (Equipe e acesso › Caixas e computadores). Até lá o caixa vende normalmente.", 8, 262, 704, 34);

            // Vaga extra: só aparece quando não há vaga livre; a senha mestre sai mascarada.
            extra = new CheckBox { Name = "vagaExtra", Text = "Adicionar uma vaga EXTRA com a senha mestre do dono do sistema (fica pendente de cobrança na YANDÉ)", Left = 180, Top = 229, Width = 532, Font = Ui.Fonte, Visible = false };
            Controls.Add(extra);
            rotuloSenha = Ui.Rotulo(this, "Senha mestre do dono do sistema:", 8, 266, 224, 20);
            rotuloSenha.Visible = false;
            senha = Ui.Campo(this, 236, 263, 260, true);
            senha.Name = "senhaMestre";
            senha.Visible = false;
            // Unticking clears the password, so an abandoned entry is never handed over by
            // Validar; ticking moves the focus to the field.
            extra.CheckedChanged += (s, e) => { rotuloSenha.Visible = senha.Visible = extra.Checked; if (extra.Checked) senha.Focus(); else senha.Text = ""; };
        }

        public override void Entrar()
        {
            if (!consultou) Consultar();
        }

        void Consultar()
        {
            consultou = true;
            contrato = null;
            erro = null;
            var nuvem = A.Amb.NuvemUrl;
            var cnpj = A.R.Cnpjs.Count > 0 ? A.R.Cnpjs[0].Numero : "";
            // Without a cloud address there is no query, and contrato and erro stay null; Validar
            // then lets the page pass.
            if (nuvem == null)
            {
                vagas.Text = "Este instalador não tem a nuvem de licenças configurada.";
                situacao.ForeColor = Ui.Cinza;
                situacao.Text = "A licença fica para depois, pela Retaguarda. O caixa vende normalmente até lá.";
                return;
            }
            // In capture mode a fictitious contract is built locally, with no network access.
            // CapturaSemVaga picks either two of two slots in use or two free slots.
            if (A.Captura)
            {
                // Contrato do cliente do manual, com os dados todos ficticios.
                Mostrar(new Nuvem.Contrato
                {
                    Nome = "Mercadinho Exemplo (FICTÍCIO)", Cnpj = cnpj,
                    AutorizadoAte = "2027-10-10T00:00:00.000Z",
                    Caixas = CapturaSemVaga ? new Nuvem.Vagas { Total = 2, EmUso = 2, Livres = 0 } : new Nuvem.Vagas { Total = 2, EmUso = 0, Livres = 2 },
                    Celulares = new Nuvem.Vagas { Total = 1, EmUso = 0, Livres = 1 },
                    ExtrasPermitidas = 2, ExtrasPendentes = 0
                });
                // For the no-slot screenshot, the extra slot is ticked and the field filled so
                // that the whole password row shows.
                if (CapturaSemVaga) { extra.Checked = true; senha.Text = "exemplo-exemplo"; }
                return;
            }
            vagas.Text = "Consultando o contrato na nuvem da YANDÉ…";
            situacao.Text = "";
            // The button and the cursor stay in this state until the callback below restores them.
            consultar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            // The network call runs on a pool thread so the window stays responsive. Its outcome
            // returns through BeginInvoke, because the controls may only be touched on the UI
            // thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Nuvem.Contrato c = null;
                string e = null;
                try { c = Nuvem.Consultar(nuvem, cnpj); }
                catch (FalhaDeInstalacao fe) { e = fe.Message; }
                catch (Exception ex) { e = "Não consegui consultar a nuvem: " + ex.Message; }
                // BeginInvoke throws if the page's window handle no longer exists; the empty catch
                // then drops the result.
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        consultar.Enabled = true;
                        Cursor = Cursors.Default;
                        if (e != null) Falhou(e);
                        else Mostrar(c);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Only the SEM_CONTRATO code blocks the page later, in Validar. Any other error is shown
        /// as text and the installation may go on, with the license left for later.
        /// </summary>
        void Falhou(string e)
        {
            erro = e;
            if (e == "SEM_CONTRATO")
            {
                vagas.Text = "Nenhum contrato da YANDÉ para este CNPJ.";
                situacao.ForeColor = Ui.Laranja;
                situacao.Text = "Confira o CNPJ ou fale com a YANDÉ. Sem contrato, o caixa não é instalado.";
                return;
            }
            vagas.Text = e;
            situacao.ForeColor = Ui.Cinza;
            situacao.Text = "Sem resposta da nuvem agora: a instalação segue e a licença é ativada depois, pela Retaguarda.";
        }

        void Mostrar(Nuvem.Contrato c)
        {
            contrato = c;
            var l = new List<string>();
            l.Add("Contrato: " + c.Nome);
            l.Add("");
            l.Add("Caixas (PDV):  " + c.Caixas.Total + " contratados · " + c.Caixas.EmUso + " em uso · " + c.Caixas.Livres + " livres");
            l.Add("Celulares:     " + c.Celulares.Total + " contratados · " + c.Celulares.EmUso + " em uso · " + c.Celulares.Livres + " livres");
            // The extras line appears only when the contract allows extras or already has some
            // pending.
            if (c.ExtrasPermitidas > 0 || c.ExtrasPendentes > 0)
                l.Add("Vagas extras pela senha mestre: " + c.ExtrasPendentes + " pendente(s) de cobrança (até " + c.ExtrasPermitidas + ")");
            l.Add("");
            // An empty AutorizadoAte means there is no current authorization; otherwise
            // Util.DataBr formats the date.
            l.Add(c.AutorizadoAte.Length > 0 ? "Autorização vigente até " + Util.DataBr(c.AutorizadoAte) + "." : "Nenhuma autorização vigente neste contrato.");
            vagas.Text = string.Join("\r\n", l.ToArray());

            // Using <= 0 also treats a negative free count as no slot. Machines without a PDV
            // never need a slot.
            bool caixaSemVaga = A.R.TemPdv && c.Caixas.Livres <= 0;
            // The extra checkbox is offered only when a slot is missing and the contract says an
            // extra is possible. Hiding it also unticks it, which in turn clears the password
            // through the handler.
            extra.Visible = caixaSemVaga && c.PodeVagaExtra;
            if (!extra.Visible) extra.Checked = false;
            nota.Visible = !extra.Visible;
            // Four outcomes follow, from the most blocking to the simplest: an extra slot is
            // possible, no slot at all, a free slot for this PDV, or no PDV.
            if (caixaSemVaga && c.PodeVagaExtra)
            {
                situacao.ForeColor = Ui.Laranja;
                situacao.Text = "Sem vaga livre de caixa neste contrato. Para instalar mesmo assim, marque a vaga EXTRA abaixo e digite a senha mestre: a vaga fica pendente de cobrança na YANDÉ.";
                return;
            }
            if (caixaSemVaga)
            {
                situacao.ForeColor = Ui.Laranja;
                // ExtrasPermitidas > 0 here means extras exist but the allowance is used up, since
                // PodeVagaExtra was false.
                situacao.Text = c.ExtrasPermitidas > 0 ? "Sem vaga livre, e o contrato já tem o máximo de vagas extras pendentes de cobrança: este caixa NÃO pode ser instalado. Acerte as pendentes com a YANDÉ." : "Sem vaga livre de caixa neste contrato: este caixa NÃO pode ser instalado. Fale com a YANDÉ para ampliar o contrato.";
                return;
            }
            if (A.R.TemPdv)
            {
                situacao.ForeColor = Ui.Cinza;
                situacao.Text = "Há vaga: ao terminar a instalação, este caixa é ativado e uma vaga é descontada do contrato.";
                return;
            }
            situacao.ForeColor = Ui.Cinza;
            situacao.Text = "Servidor e Retaguarda não gastam vaga.";
        }

        public override string Validar()
        {
            // Cleared on every pass, so a password typed earlier is kept only if the checks below
            // still need it.
            A.R.SenhaMestreVagaExtra = "";
            // Licenciamento desligado ou este computador não tem caixa: a nuvem não entra nisso.
            if (A.Amb.NuvemUrl == null || !A.R.TemPdv) return null;
            if (erro == "SEM_CONTRATO") return "Nenhum contrato da YANDÉ para este CNPJ. Confira o CNPJ ou fale com a YANDÉ.";
            // A null contract (a failed query other than SEM_CONTRATO, or one still running) does
            // not block. Only a known contract with no free slot reaches the extra-slot rules.
            if (contrato != null && contrato.Caixas.Livres <= 0)
            {
                if (!contrato.PodeVagaExtra)
                    return contrato.ExtrasPermitidas > 0
                        ? "O contrato já tem o máximo de vagas extras pendentes de cobrança. Acerte com a YANDÉ antes de instalar este caixa."
                        : "Sem vaga livre de caixa neste contrato. Fale com a YANDÉ para ampliar o contrato antes de instalar este caixa.";
                if (!extra.Checked)
                    return "Sem vaga livre de caixa neste contrato. Marque a vaga EXTRA com a senha mestre, ou fale com a YANDÉ para ampliar o contrato antes de instalar este caixa.";
                if (senha.Text.Length == 0)
                    return "Digite a senha mestre do dono do sistema para a vaga extra.";
                // The password is handed to A.R only after every extra-slot condition has passed.
                A.R.SenhaMestreVagaExtra = senha.Text;
            }
            return null;
        }
    }

    /// <summary>
    /// Collects the shop name, the unit name, this computer's IP and its network name into A.R. The
    /// network part starts hidden when an IP could be prefilled.
    /// </summary>
    public sealed class PaginaLoja : Pagina
    {
        public override string Titulo { get { return "A loja e este servidor"; } }
        public override string Subtitulo
        {
            get
            {
                return "Como a loja aparece no sistema. A rede já vem preenchida: mexa nela só se o suporte pedir.";
            }
        }

        readonly TextBox nome;
        readonly TextBox unidade;
        readonly TextBox rede;
        readonly ComboBox ip;
        readonly CheckBox avancado;
        readonly List<Control> blocoAvancado = new List<Control>();

        public PaginaLoja(Assistente a) : base(a)
        {
            nome = Ui.Linha(this, "Nome da loja ou do grupo", 8, 6, 420, false);
            // Prefill order: the name already in A.R, then the trade name of the first CNPJ, then
            // empty.
            nome.Text = a.R.NomeDaLoja.Length > 0 ? a.R.NomeDaLoja : (a.R.Cnpjs.Count > 0 ? a.R.Cnpjs[0].NomeFantasia : "");
            unidade = Ui.Linha(this, "Nome desta unidade", 8, 62, 420, false);
            unidade.Text = a.R.NomeDaUnidade;

            // O IP deste computador é o que os caixas vão procurar: vem preenchido com os IPs do
            // computador, e a configuração de rede começa escondida quando já há um IP.
            avancado = new CheckBox { Name = "avancado", Text = "Mostrar a configuração de rede (avançado)", Left = 8, Top = 122, Width = 420, Height = 22, Font = Ui.Fonte };
            Controls.Add(avancado);
            blocoAvancado.Add(Ui.Rotulo(this, "IP fixo deste computador na rede da loja", 8, 152, 420, 18));
            ip = new ComboBox { Name = "ip", Left = 8, Top = 171, Width = 220, Font = Ui.Fonte, DropDownStyle = ComboBoxStyle.DropDown };
            Controls.Add(ip);
            blocoAvancado.Add(ip);
            // In capture mode a single sample address replaces the machine's real list.
            foreach (var i in (a.Captura ? new List<string> { "192.168.0.10" } : Util.IpsDesteComputador()))
                ip.Items.Add(i);
            // A previously stored IP wins; otherwise the first address found is used, or empty
            // when none was found.
            ip.Text = a.R.IpDoServidor.Length > 0 ? a.R.IpDoServidor : (ip.Items.Count > 0 ? (string)ip.Items[0] : "");
            blocoAvancado.Add(Ui.Nota(this, "O IP e o nome deste computador entram no certificado de segurança: os caixas procuram o servidor por eles. Reserve este IP no roteador (IP fixo); se ele mudar depois, os caixas deixam de conectar e a instalação precisa ser refeita.", 8, 198, 690, 34));

            rede = Ui.Linha(this, "Nome deste computador na rede (opcional)", 8, 238, 220, false);
            // The default is this machine's name in lower case, or a sample name in capture mode.
            rede.Text = a.R.NomeNaRede.Length > 0 ? a.R.NomeNaRede : (a.Captura ? "servidor-loja" : Environment.MachineName.ToLowerInvariant());
            // Tudo do nome na rede para baixo também entra no bloco avançado.
            foreach (Control c in Controls)
                if (c.Top >= 238 && c != avancado) blocoAvancado.Add(c);
            // The block starts visible only when no IP could be prefilled, so the user can type
            // one.
            avancado.Checked = ip.Text.Length == 0;
            avancado.CheckedChanged += (s, e) => { foreach (Control c in blocoAvancado) c.Visible = avancado.Checked; };
            // Setting Checked above happened before the handler was attached, so the initial
            // visibility is applied by hand here.
            foreach (Control c in blocoAvancado) c.Visible = avancado.Checked;
        }

        public override string Validar()
        {
            var r = A.R;
            // The trimmed values are stored before the checks, so A.R is updated even when a
            // message sends the user back.
            r.NomeDaLoja = nome.Text.Trim();
            r.NomeDaUnidade = unidade.Text.Trim();
            r.IpDoServidor = ip.Text.Trim();
            r.NomeNaRede = rede.Text.Trim();
            // The shop name needs at least 2 characters, while the unit name only has to be
            // non-empty.
            if (r.NomeDaLoja.Length < 2) return "Informe o nome da loja ou do grupo.";
            if (r.NomeDaUnidade.Length == 0) return "Informe o nome desta unidade (ex.: 01 - Matriz).";
            // The IP is required even while the advanced block is hidden; the network name is
            // optional and not checked.
            if (!Util.IpValido(r.IpDoServidor)) return "Informe o IP fixo deste computador na rede da loja (ex.: 192.168.0.10).";
            return null;
        }
    }
}
