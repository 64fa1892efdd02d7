/*
 * Turns the text lines of a PowerShell uninstall script into the state of a shared list of steps,
 * and starts that script, and draws parts of its window. MotorDesinstalador builds the command
 * line, optionally pointed at a test root by Simulacao, and hands every stdout and stderr line to
 * a callback. Leitor changes the Passo objects it was given as each line arrives, then settles
 * them in Terminar once the exit code is known. Relatorio reads all of that as plain text, so it
 * belongs after Terminar. Desenho and Barra hold the rounded shapes, labels and progress bar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Norlatia.Instalador;

namespace Norlatia.Desinstalador
{
    // Lê as linhas que o desinstalador devolve e atualiza os passos.
    public sealed class Leitor
    {
        /// <summary>
        /// Owned by the caller: Leitor changes Estado, Detalhe and the counters of these same
        /// objects, so anything showing them sees each update.
        /// </summary>
        private readonly List<Passo> passos;
        /// <summary>
        /// Zero-based index of the step last announced by a "P/T" line; -1 until the first one,
        /// which makes Atual null.
        /// </summary>
        private int atual = -1;
        /// <summary>
        /// Names of closed programs seen during the "fechar" step, kept so the detail can list all
        /// of them and so Concluir can tell "none" from "some".
        /// </summary>
        private readonly List<string> fechados = new List<string>();
        /// <summary>
        /// Running counts of firewall rules removed and pairing folders renamed, used to word the
        /// singular or plural detail.
        /// </summary>
        private int regras, renomeados;

        /// <summary>
        /// The -1 defaults mean "never reported"; Relatorio prints them as they are.
        /// </summary>
        public int Removidos = -1;
        /// <summary>
        /// Highest step index ever announced; Terminar compares it with the position of the
        /// "servico" step to decide NadaApagado.
        /// </summary>
        public int MaiorPasso = -1;
        public long CopiaFeita = -1;
        public readonly List<string> NaoRemovidos = new List<string>();
        public readonly List<string> Pendentes = new List<string>();
        public readonly List<string> Ficou = new List<string>();
        /// <summary>
        /// Erro stays null on success; Relatorio uses that null to print "sucesso" or "nada"
        /// instead of "erro".
        /// </summary>
        public string Erro, Motivo, CopiaEm;
        public bool Parou, Pronto, Nada, Incompleto, NadaApagado;
        public int PassosAnunciados = 0;
        public int AtualizacoesDaCopia;
        /// <summary>
        /// Largest fraction seen over all COPIA updates, so the report shows how far the copy got
        /// even if a later value was lower.
        /// </summary>
        public double MaiorFracaoDaCopia;

        public Leitor(List<Passo> passos) { this.passos = passos; }

        /// <summary>
        /// The first group is the one-based step number and the second the total announced; "3/7
        /// copia ... para X" selects index 2 of 7.
        /// </summary>
        private static readonly Regex RPasso = new Regex(@"^(\d+)/(\d+) (.+)$");
        private static readonly Regex RCopia = new Regex(@"^COPIA (\d+)/(\d+) arquivos (\d+)/(\d+) bytes$");
        private static readonly Regex RItens = new Regex(@"^ITENS (\d+)/(\d+)$");
        private static readonly Regex RCopiaFeita = new Regex(@"^\s+copia feita: (\d+) arquivos em (.+)$");
        private static readonly Regex RTotal = new Regex(@"^Removido: (\d+) itens\.$");
        private static readonly Regex RFechado = new Regex(@"^\s+(?:fechado: |\[simulado\] fechando )(.+)$");
        /// <summary>
        /// The lazy capture with the optional suffix drops the trailing "- algum programa ainda
        /// usa" from the item name when it is there.
        /// </summary>
        private static readonly Regex RNaoRemovido = new Regex(@"^\s+NAO removid[oa]: (.+?)(?: - algum programa ainda usa)?$");
        private static readonly Regex RNaoRenomeado = new Regex(@"^\s+NAO renomeado: (.+?) - ");
        /// <summary>
        /// Also accepts the "[simulado]" marker and drops a trailing parenthesised note, so
        /// simulated and real runs give the same item name.
        /// </summary>
        private static readonly Regex RRemovido = new Regex(@"^\s+removid[oa](?: \[simulado\])?: (.+?)(?: \(.*\))?$");

        // Linhas de andamento feitas para a máquina, não para mostrar.
        public static bool DeMaquina(string l)
        {
            // Only tests the prefix; Linha reads COPIA and ITENS itself, so a caller can use this
            // just to keep these lines out of a visible log.
            return l.StartsWith("COPIA ") || l.StartsWith("ITENS ") || l.StartsWith("ACHADO ");
        }

        private Passo DoTipo(string t)
        {
            // Linear search that returns the first step of that type, or null when the list has
            // none, and every caller checks for that null.
            foreach (Passo p in passos) if (p.Tipo == t) return p;
            return null;
        }

        private Passo Atual { get { return atual >= 0 && atual < passos.Count ? passos[atual] : null; } }

        public bool CopiaComContagem
        {
            // True only once at least one COPIA byte line has arrived for an existing copy step.
            get { Passo p = DoTipo("copia"); return p != null && p.ComContagem; }
        }

        /// <summary>
        /// Returns -1 when there is no pairing step, so "none renamed" and "not part of this run"
        /// stay different.
        /// </summary>
        public int Renomeados { get { return DoTipo("pareamento") != null ? renomeados : -1; } }

        public void Linha(string l)
        {
            // Null is ignored, which lets the caller pass lines straight from a reader that may
            // end with null.
            if (l == null) return;
            Match m;
            // Taken before any match, so a new "P/T" line can still finish the step that was
            // running before it.
            Passo passoAtual = Atual;

            // Andamento da cópia de segurança, em bytes.
            if ((m = RCopia.Match(l)).Success)
            {
                // Byte updates go to the copy step whichever step is current, and are dropped when
                // the list has no copy step.
                Passo c = DoTipo("copia");
                if (c == null) return;
                c.Feitos = long.Parse(m.Groups[1].Value);
                c.Total = long.Parse(m.Groups[2].Value);
                c.Bytes = long.Parse(m.Groups[3].Value);
                c.BytesTotal = long.Parse(m.Groups[4].Value);
                c.ComContagem = true;
                AtualizacoesDaCopia += 1;
                MaiorFracaoDaCopia = Math.Max(MaiorFracaoDaCopia, c.Fracao);
                return;
            }
            if ((m = RItens.Match(l)).Success)
            {
                Passo r = DoTipo("remover");
                if (r == null) return;
                // Item counts always go to the "remover" step, whichever step is current.
                r.Feitos = long.Parse(m.Groups[1].Value);
                r.Total = long.Parse(m.Groups[2].Value);
                r.ComContagem = true;
                return;
            }

            // Progresso "P/T descrição" do motor.
            if ((m = RPasso.Match(l)).Success)
            {
                // A step finishes only when the next one is announced or when Terminar runs;
                // without this the earlier step would stay Andando.
                if (passoAtual != null && passoAtual.Estado == EstadoDoPasso.Andando) Concluir(passoAtual);
                atual = int.Parse(m.Groups[1].Value) - 1;
                PassosAnunciados = int.Parse(m.Groups[2].Value);
                // Kept as a maximum so a step number that goes back does not make NadaApagado look
                // as if less was done.
                MaiorPasso = Math.Max(MaiorPasso, atual);
                Passo p = Atual;
                // A step number past the list leaves atual out of range; Atual then reads null and
                // later step-specific lines are ignored.
                if (p == null) return;
                // A step the script says is not needed is marked Pulado and never becomes Andando,
                // so the next announcement does not run Concluir on it.
                if (m.Groups[3].Value.Contains("nao precisa"))
                {
                    p.Estado = EstadoDoPasso.Pulado;
                    p.Detalhe = "não precisa: os dados ficam";
                    return;
                }
                p.Estado = EstadoDoPasso.Andando;
                // For the copy step only the destination folder is shown, taken from the text
                // after " para ".
                p.Detalhe = p.Tipo == "copia" ? "copiando para " + PastaDe(m.Groups[3].Value) :
                            p.Tipo == "parar" ? "parando…" : "…";
                return;
            }

            if (l.StartsWith("PAROU: "))
            {
                Parou = true;
                // Seven is the length of "PAROU: ", so Motivo is the reason text alone.
                Motivo = l.Substring(7);
                return;
            }
            if (l.StartsWith("Ligando o servidor da loja de novo"))
            {
                Passo parar = DoTipo("parar");
                if (parar != null) parar.Detalhe = "parado; ligado de novo";
                return;
            }
            if ((m = RTotal.Match(l)).Success)
            {
                Removidos = int.Parse(m.Groups[1].Value);
                return;
            }
            if (l.StartsWith("Pendente: "))
            {
                // Ten is the length of "Pendente: "; the standard suffix is cut so only the item
                // name is kept.
                Pendentes.Add(l.Substring(10).Replace(" (marcado para remocao pelo Windows).", ""));
                return;
            }
            if (l.StartsWith("Pronto: o NORLATIA Commerce foi removido")) { Pronto = true; return; }
            if (l.StartsWith("Nada do NORLATIA Commerce para remover")) { Nada = true; return; }
            if (l.StartsWith("ATENCAO: nao consegui remover")) { Incompleto = true; return; }
            if (l.StartsWith("  ficou: "))
            {
                int sep = l.IndexOf(" - nao foi criado");
                // Nine is the length of "  ficou: "; with "  ficou: C:\x - nao foi criado" the
                // kept text is "C:\x", and without the suffix the whole rest of the line is kept.
                Ficou.Add(sep > 9 ? l.Substring(9, sep - 9) : l.Substring(9));
                return;
            }
            // Checked before the "NAO removido" pattern so that renaming failures also count as
            // not removed and also show on the current step.
            if ((m = RNaoRenomeado.Match(l)).Success)
            {
                NaoRemovidos.Add(m.Groups[1].Value);
                if (passoAtual != null) passoAtual.Detalhe = "não renomeado: " + m.Groups[1].Value;
                return;
            }
            if ((m = RNaoRemovido.Match(l)).Success)
            {
                NaoRemovidos.Add(m.Groups[1].Value.Replace("\"", ""));
                return;
            }

            // The lines above are read whatever the step; from here on the same text means
            // something only for the type of the current step.
            if (passoAtual == null) return;

            // Each closed program is added, and the detail lists all of them so far, such as
            // "fechado: a, b".
            if (passoAtual.Tipo == "fechar" && (m = RFechado.Match(l)).Success)
            {
                fechados.Add(m.Groups[1].Value);
                passoAtual.Detalhe = "fechado: " + string.Join(", ", fechados.ToArray());
                return;
            }
            if (passoAtual.Tipo == "fechar" && l.Trim() == "nenhum aberto") { passoAtual.Detalhe = "nenhum aberto"; return; }
            if (passoAtual.Tipo == "parar" && l.Trim() == "ja estava parado") { passoAtual.Detalhe = "já estava parado"; return; }
            if (passoAtual.Tipo == "parar" && l.Trim() == "nao ha servico") { passoAtual.Detalhe = "não há servidor"; return; }
            if (passoAtual.Tipo == "copia" && (m = RCopiaFeita.Match(l)).Success)
            {
                CopiaFeita = long.Parse(m.Groups[1].Value);
                CopiaEm = m.Groups[2].Value.Trim();
                return;
            }
            if (passoAtual.Tipo == "servico")
            {
                // The order of these tests matters: "marked for removal" wins over an ordinary
                // "removido" line from the same step.
                if (l.Contains("marcado para remocao")) passoAtual.Detalhe = "marcado para remoção (sai ao reiniciar)";
                else if (l.Trim().StartsWith("nao encontrado: servico")) passoAtual.Detalhe = "não havia serviço";
                else if ((m = RRemovido.Match(l)).Success) passoAtual.Detalhe = "removido: " + m.Groups[1].Value.Replace("servico ", "");
                return;
            }
            if (passoAtual.Tipo == "firewall")
            {
                // Each removed line adds one rule; "not found" is shown only while nothing has
                // been removed, so a found rule is never hidden by a later miss.
                if (RRemovido.IsMatch(l)) { regras += 1; passoAtual.Detalhe = regras == 1 ? "1 regra removida" : regras + " regras removidas"; }
                else if (l.Trim().StartsWith("nao encontrada: regra") && regras == 0) passoAtual.Detalhe = "não havia regras";
                return;
            }
            if (passoAtual.Tipo == "pareamento")
            {
                // Same counting as the firewall step: one renamed line means "1 pasta renomeada",
                // three mean "3 pastas renomeadas".
                if (l.Trim().StartsWith("renomeado: ")) { renomeados += 1; passoAtual.Detalhe = renomeados == 1 ? "1 pasta renomeada" : renomeados + " pastas renomeadas"; }
                else if (l.Trim().StartsWith("nao encontrado: pareamento") && renomeados == 0) passoAtual.Detalhe = "não havia pareamento";
                return;
            }
            if (passoAtual.Tipo == "remover")
            {
                if (l.Trim() == "apagando os dados da loja") { passoAtual.Detalhe = "apagando os dados da loja…"; return; }
                if (l.Trim().StartsWith("ainda em uso")) { passoAtual.Detalhe = "em uso; aguardando até 40 s…"; return; }
                // Each removed item replaces the detail, so it always names the latest one; the
                // final count is written by Concluir.
                if ((m = RRemovido.Match(l)).Success) passoAtual.Detalhe = "removido: " + m.Groups[1].Value;
            }
        }

        // Tira o nome do arquivo, mostra só a pasta.
        private static string PastaDe(string texto)
        {
            // Six is the length of " para "; "copiando para C:\Bkp\dados.zip" gives "C:\Bkp", and
            // text without " para " or with a bad path gives an empty string.
            int inicioDoPara = texto.IndexOf(" para ");
            if (inicioDoPara < 0) return "";
            try { return Path.GetDirectoryName(texto.Substring(inicioDoPara + 6).Trim()) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Marks the step Feito and swaps a placeholder detail for a final one built from what was
        /// counted.
        /// </summary>
        private void Concluir(Passo p)
        {
            p.Estado = EstadoDoPasso.Feito;
            if (p.Tipo == "parar" && p.Detalhe == "parando…") p.Detalhe = "parado";
            if (p.Tipo == "fechar" && fechados.Count == 0 && p.Detalhe == "…") p.Detalhe = "nenhum aberto";
            if (p.Tipo == "copia")
            {
                // With 120 files counted and a byte total the detail becomes the count, then the
                // size, then ", conferidos"; with no "copia feita" line it is just "feita".
                string conta = CopiaFeita >= 0
                    ? Cor.N(CopiaFeita) + " arquivos" + (p.ComContagem && p.BytesTotal > 0 ? " · " + Cor.Mb(p.BytesTotal) : "") + ", conferidos"
                    : "feita";
                // Marks a copy that finished without any COPIA updates, so a bar that never moved
                // has an explanation.
                p.Detalhe = p.ComContagem ? conta : conta + " (sem contagem durante a cópia)";
            }
            if (p.Tipo == "remover")
                p.Detalhe = p.ComContagem ? Cor.N(p.Feitos) + " de " + Cor.N(p.Total) + " itens" : "feito";
            // Any step still on the bare placeholder ends as "feito".
            if (p.Detalhe == "…") p.Detalhe = "feito";
        }

        // Acabou o processo sem dizer o que aconteceu: de quem é a culpa.
        public void Terminar(int codigo)
        {
            Passo cur = Atual;
            // Index of the service step, or -1 when there is none; with -1, MaiorPasso (at least
            // -1) is never lower, so NadaApagado is false.
            int servico = passos.FindIndex(delegate(Passo p) { return p.Tipo == "servico"; });
            // If the service step is at index 3 and the last step announced was index 2, nothing
            // was deleted yet.
            NadaApagado = MaiorPasso < servico;

            if (Parou)
            {
                // Only the step that was running is blamed; a copy with counts shows how far it
                // got, such as "parou em 50 de 200 arquivos".
                if (cur != null && cur.Estado == EstadoDoPasso.Andando)
                {
                    cur.Estado = EstadoDoPasso.Falhou;
                    cur.Detalhe = cur.Tipo == "copia" && cur.ComContagem
                        ? "parou em " + Cor.N(cur.Feitos) + " de " + Cor.N(cur.Total) + " arquivos" : "parou aqui";
                }
                // Runs after the current step has been turned into Falhou, so only the steps that
                // never ran become NaoFeito.
                Faltam();
                // A failed copy gets its own message; no current step means the stop came before
                // the first announcement.
                Erro = cur != null && cur.Tipo == "copia" && cur.Estado == EstadoDoPasso.Falhou
                    ? "A cópia de segurança dos dados falhou."
                    : cur == null ? "O desinstalador parou antes de começar."
                    : "O desinstalador parou no passo " + (atual + 1) + ".";
                return;
            }

            // Nada para remover e disse isso: não é falha, nada foi tocado.
            if (Nada && codigo == 0) return;

            // The last step has no later announcement to finish it, so it is finished here before
            // the check for missing steps.
            if (cur != null && cur.Estado == EstadoDoPasso.Andando) Concluir(cur);
            // Steps the script never announced are still AFazer; they become NaoFeito with a detail
            // saying so, which makes faltou true below.
            foreach (Passo p in passos) if (p.Estado == EstadoDoPasso.AFazer)
            {
                p.Estado = EstadoDoPasso.NaoFeito;
                p.Detalhe = "não informado pelo desinstalador";
            }
            // True when any step stayed unannounced, including one the script never named.
            bool faltou = passos.Exists(delegate(Passo p) { return p.Estado == EstadoDoPasso.NaoFeito; });

            // Full success needs all four: exit code 0, the final line, every step reported and no
            // leftovers; Erro stays null.
            if (codigo == 0 && Pronto && !faltou && NaoRemovidos.Count == 0) return;

            if (NaoRemovidos.Count > 0 || Incompleto)
            {
                Erro = "Nem tudo foi removido.";
                foreach (string nao in NaoRemovidos)
                {
                    // Each leftover is pinned to a step by its prefix: pairing, firewall rule, or
                    // else the removal step.
                    Passo alvo = nao.StartsWith("pareamento") ? DoTipo("pareamento")
                              : nao.StartsWith("regra do firewall") ? DoTipo("firewall") : DoTipo("remover");
                    if (alvo != null)
                    {
                        alvo.Estado = EstadoDoPasso.Falhou;
                        if (alvo.Tipo == "remover")
                            alvo.Detalhe = alvo.ComContagem ? Cor.N(Math.Max(0, alvo.Feitos - NaoRemovidos.Count)) + " de " + Cor.N(alvo.Total) + " itens removidos"
                                : "nem tudo saiu";
                    }
                }
                return;
            }

            // Last case: the exit was unclear, and the message tells apart steps never reported
            // and a missing final line.
            Erro = faltou
                ? "O desinstalador não informou todos os passos (código " + codigo + ")."
                : "O desinstalador terminou sem dizer que concluiu (código " + codigo + ").";
        }

        /// <summary>
        /// Used only on the stop path: whatever had not finished is shown as not done instead of
        /// pending.
        /// </summary>
        private void Faltam()
        {
            foreach (Passo p in passos) if (p.Estado == EstadoDoPasso.AFazer || p.Estado == EstadoDoPasso.Andando)
            {
                p.Estado = EstadoDoPasso.NaoFeito;
                p.Detalhe = "não feito";
            }
        }

        /// <summary>
        /// One step per line as "PASSO i/n Estado | Nome | Detalhe", then keyed lines; percentages
        /// are floored, so 0.999 prints as 99%.
        /// </summary>
        public string Relatorio(int codigo)
        {
            StringBuilder r = new StringBuilder();
            for (int i = 0; i < passos.Count; i++)
                r.AppendLine("PASSO " + (i + 1) + "/" + passos.Count + " " + passos[i].Estado + " | " + passos[i].Nome + " | " + passos[i].Detalhe);
            Passo c = DoTipo("copia");
            // The copy bar line is written only when the copy step exists and has a weight above
            // zero.
            if (c != null && c.Peso > 0) r.AppendLine("BARRA copia " + (c.ComContagem ? c.Feitos + "/" + c.Total + " arquivos " + c.Bytes + "/" + c.BytesTotal + " bytes " + (int)Math.Floor(c.Fracao * 100) + "%" : "sem contagem"));
            Passo it = DoTipo("remover");
            if (it != null) r.AppendLine("BARRA itens " + (it.ComContagem ? it.Feitos + "/" + it.Total + " " + (int)Math.Floor(it.Fracao * 100) + "%" : "sem contagem"));
            r.AppendLine("COPIA_ATUALIZACOES " + AtualizacoesDaCopia);
            r.AppendLine("COPIA_MAIOR " + (int)Math.Floor(MaiorFracaoDaCopia * 100) + "%");
            r.AppendLine("GERAL " + (int)Math.Floor(Roteiro.Geral(passos) * 100) + "%");
            // Erro takes priority over Nada, so a stop after "nothing to remove" still reports
            // "erro".
            r.AppendLine("FIM " + (Erro != null ? "erro" : Nada ? "nada" : "sucesso"));
            if (Erro != null) r.AppendLine("ERRO " + Erro);
            if (Motivo != null) r.AppendLine("MOTIVO " + Motivo);
            r.AppendLine("NADA_APAGADO " + (NadaApagado ? "sim" : "nao"));
            r.AppendLine("REMOVIDOS " + Removidos);
            r.AppendLine("COPIA_FEITA " + CopiaFeita);
            foreach (string n in NaoRemovidos) r.AppendLine("NAO_REMOVIDO " + n);
            r.AppendLine("CODIGO " + codigo);
            return r.ToString();
        }
    }

    // O que o desinstalador vê no lugar do computador verdadeiro: pastas
    // debaixo de uma raiz de teste.
    public sealed class Simulacao
    {
        /// <summary>
        /// Raiz is the test root under which every path is built; Aberto, when set, names programs
        /// the script should treat as open.
        /// </summary>
        public string Raiz, Aberto;

        // Onde o NORLATIA está instalado e onde estão os dados dele.
        public string Norlatia { get { return Path.Combine(Raiz, "Program Files", "NORLATIA"); } }
        public string Dados { get { return Path.Combine(Raiz, "ProgramData", "Norlatia"); } }
        public string PastaBackup { get { return Path.Combine(Raiz, "NORLATIA-Backup"); } }

        public string Pareamento { get { return Path.Combine(Raiz, "Usuario", "Roaming"); } }

        // Serviço e regras do firewall: ausentes, salvo quando o teste pede o contrário.
        public string Servico = "ausente", Regras = "ausentes";

        // Argumentos que levam o script a trabalhar só dentro da raiz de teste.
        public string Argumentos(string pastaBackup)
        {
            // Each path is quoted on its own so spaces in the test root do not split arguments.
            List<string> a = new List<string>();
            a.Add("-Simular");
            a.Add("-Norlatia"); a.Add(Util.Aspas(Norlatia));
            a.Add("-DadosRaiz"); a.Add(Util.Aspas(Dados));
            a.Add("-AreaDeTrabalho"); a.Add(Util.Aspas(Path.Combine(Raiz, "Area de Trabalho")));
            a.Add("-MenuIniciar"); a.Add(Util.Aspas(Path.Combine(Raiz, "Menu Iniciar")));
            a.Add("-ProgramasDoUsuario"); a.Add(Util.Aspas(Path.Combine(Raiz, "Usuario", "Programs", "NORLATIA")));
            a.Add("-AreaDeTrabalhoDoUsuario"); a.Add(Util.Aspas(Path.Combine(Raiz, "Usuario", "Desktop")));
            // A null argument falls back to the backup folder inside the test root, which is what
            // Procurar gets.
            a.Add("-PastaBackup"); a.Add(Util.Aspas(pastaBackup ?? PastaBackup));
            a.Add("-SimServico"); a.Add(Servico);
            a.Add("-SimRegras"); a.Add(Regras);
            if (!string.IsNullOrEmpty(Aberto)) { a.Add("-SimAbertos"); a.Add(Util.Aspas(Aberto)); }
            // Starts with a space because it is appended right after the quoted script path in the
            // base command line.
            return " " + string.Join(" ", a.ToArray());
        }
    }

    // Roda o script do desinstalador no PowerShell e passa adiante cada linha
    // que ele devolve.
    public sealed class MotorDesinstalador
    {
        /// <summary>
        /// Ps1 is the script path; Pareamento, when not null, is passed to the script as the
        /// pairing folder.
        /// </summary>
        public readonly string Ps1, Pareamento;
        public readonly Simulacao Sim;
        private Process rodando;
        /// <summary>
        /// Guards rodando so Parar and Rodar never read and write it at the same moment.
        /// </summary>
        private readonly object trava = new object();

        public MotorDesinstalador(string ps1, string pareamento, Simulacao sim)
        {
            Ps1 = ps1; Pareamento = pareamento; Sim = sim;
        }

        private string Base(string pastaBackup)
        {
            // Without a simulation the base has no folder arguments, so the script works on the
            // real paths.
            return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Util.Aspas(Ps1) +
                   (Sim != null ? Sim.Argumentos(pastaBackup) : "");
        }

        public int Procurar(Action<string> linha)
        {
            // Search-only run; the simulation's own backup folder is used because null is passed
            // to Base.
            return Rodar(Base(null) + " -SoProcurar" +
                         (Pareamento != null ? " -Pareamento " + Util.Aspas(Pareamento) : ""), linha);
        }

        public int Desinstalar(Escolhas e, Action<string> linha)
        {
            // The backup folder goes into Base so a simulation gets it through its own arguments.
            string args = Base(e.PastaBackup) + " -Confirmado -Progresso -Carimbo " + e.Carimbo;
            if (e.ApagarDados)
            {
                args += " -ApagarDados";
                // Na simulação a pasta de backup já vai nos argumentos dela.
                if (Sim == null) args += " -PastaBackup " + Util.Aspas(e.PastaBackup);
                if (Pareamento != null) args += " -Pareamento " + Util.Aspas(Pareamento);
            }
            return Rodar(args, linha);
        }

        public void Parar()
        {
            lock (trava)
            {
                // The process can exit between the check and Kill, and any error there is ignored,
                // so stopping never throws.
                try { if (rodando != null && !rodando.HasExited) rodando.Kill(); }
                catch { }
            }
        }

        /// <summary>
        /// Blocks until the script exits and returns its exit code; every line is delivered before
        /// the return.
        /// </summary>
        private int Rodar(string argumentos, Action<string> linha)
        {
            string ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            ProcessStartInfo psi = new ProcessStartInfo(ps, argumentos);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;   // que o PowerShell veja um fim de entrada
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            psi.WorkingDirectory = Environment.SystemDirectory;
            // A new lock for each run: stderr events come on another thread while stdout is read
            // here, and this keeps the callback from running twice at once.
            object umaPorVez = new object();
            Action<string> diga = delegate(string t) {
                lock (umaPorVez) linha(t);
            };
            // O erro do motor sai pelo erro-padrão: tem de chegar à janela também.
            using (Process p = Process.Start(psi))
            {
                // Set as soon as the process starts so Parar can kill it during the whole read
                // loop.
                lock (trava) rodando = p;
                p.StandardInput.Close();
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs ev) { if (ev.Data != null) diga(ev.Data); };
                p.BeginErrorReadLine();
                string l;
                while ((l = p.StandardOutput.ReadLine()) != null) diga(l);
                // With no timeout this also waits for the async stderr reader to finish, so no
                // error line comes after the return.
                p.WaitForExit();
                lock (trava) rodando = null;
                return p.ExitCode;
            }
        }
    }

    // Pedaços de desenho que a janela do desinstalador usa: cantos
    // arredondados e textos que se ajustam à altura que pedem.
    internal static class Desenho
    {
        public static GraphicsPath Arredondado(RectangleF r, float raio)
        {
            GraphicsPath p = new GraphicsPath();
            // The corner diameter is capped by the shorter side, so a radius that is too large
            // gives a pill or circle, not crossed arcs.
            float d = Math.Min(raio * 2f, Math.Min(r.Width, r.Height));
            // Arcs go clockwise from the top-left corner; CloseFigure draws the straight edges
            // between them.
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        // Altura de um texto quebrado em várias linhas na largura dada.
        public static int Altura(string t, Font f, int w)
        {
            // Measures with 6 less than the label width and a 2000-pixel height limit, then adds 2
            // so the last line is not clipped.
            return TextRenderer.MeasureText(t, f, new Size(w - 6, 2000),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 2;
        }

        public static Label Texto(Control pai, string t, int x, int y, int w, Font f, Color cor)
        {
            Label l = new Label();
            l.Text = t; l.Left = x; l.Top = y; l.Width = w; l.Height = Altura(t, f, w);
            l.Font = f; l.ForeColor = cor;
            pai.Controls.Add(l);
            return l;
        }

        // Cada item em sua linha, com um • à esquerda e o texto ao lado.
        public static int Lista(Control pai, IEnumerable<string> itens, int x, int y, int w, Font f, Color cor)
        {
            foreach (string s in itens)
            {
                // The text is 14 pixels to the right and 14 narrower, leaving that space for the
                // bullet.
                Label l = Texto(pai, s, x + 14, y, w - 14, f, cor);
                pai.Controls.Add(new Label { Text = "•", Left = x, Top = y, Width = 14, Height = 18, Font = f, ForeColor = cor });
                // The next item starts 2 pixels below this label, whose height fits its wrapped
                // text; with no items y comes back unchanged.
                y = l.Bottom + 2;
            }
            return y;
        }

        /// <summary>
        /// Fixed height, unlike Texto; text that does not fit is cut with an ellipsis.
        /// </summary>
        public static Label Rotulo(Control pai, string t, int x, int y, int w, int h, Font f, Color cor, System.Drawing.ContentAlignment alinhar)
        {
            Label l = new Label();
            l.Text = t; l.Left = x; l.Top = y; l.Width = w; l.Height = h;
            l.Font = f; l.ForeColor = cor;
            l.TextAlign = alinhar;
            l.AutoEllipsis = true;
            pai.Controls.Add(l);
            return l;
        }

        // Caixa só de leitura, fundo branco, para mostrar um caminho.
        public static TextBox Caminho(Control pai, string t, int x, int y, int w)
        {
            TextBox c = new TextBox();
            c.Text = t; c.Left = x; c.Top = y; c.Width = w;
            c.ReadOnly = true;
            c.Font = Ui.Fonte;
            c.BackColor = SystemColors.Window;
            // Left out of the tab order, so keyboard focus skips a field that only shows a path.
            c.TabStop = false;
            pai.Controls.Add(c);
            return c;
        }
    }

    // Barra de progresso desenhada à mão: calha arredondada e parte andada
    // em verde, com as pontas redondas.
    internal sealed class Barra : Control
    {
        public double Valor
        {
            get { return valor; }
            // Clamped to the range 0 to 1, so 1.3 draws a full bar, -0.2 an empty one, and each
            // change repaints.
            set { valor = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }
        private double valor;

        public Barra()
        {
            // Double buffering with all painting in WM_PAINT keeps the bar from flickering on
            // frequent updates.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Centro da borda de um pixel, para o traço sair nítido da calha.
            RectangleF calha = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // A radius of half the height makes both ends full half circles.
            float raio = calha.Height / 2f;
            using (GraphicsPath trilho = Desenho.Arredondado(calha, raio))
            using (SolidBrush pincel = new SolidBrush(Cor.Trilho))
                g.FillPath(pincel, trilho);
            // Zero draws only the track, with no green dot at the start.
            if (valor <= 0) return;
            // Andada desde o começo até o ponto atual, com as pontas redondas;
            // nunca mais estreita que a própria altura da barra.
            RectangleF andada = new RectangleF(calha.X, calha.Y, Math.Max(calha.Height, calha.Width * (float)valor), calha.Height);
            using (GraphicsPath marca = Desenho.Arredondado(andada, raio))
            using (SolidBrush pincel = new SolidBrush(Ui.Verde))
                g.FillPath(pincel, marca);
        }
    }
}
