/*
 * Tests the uninstaller's window side without removing anything. A canned search output is parsed
 * into an Inventario, and Roteiro.Montar turns it plus the user's Escolhas into an ordered list of
 * Passo. A Leitor then replays a script log line by line against those same Passo objects,
 * changing their states, details and counters, and Roteiro.Geral reduces the list to a progress
 * fraction from 0 to 1. The last test runs the built executable to replay a saved log and search
 * file, and to write its screenshots.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norlatia.Desinstalador;
using Norlatia.Instalador;
using Xunit;

namespace Norlatia.Testes
{
    // O lado da janela do desinstalador: a procura (Inventario.Ler), o roteiro e a leitura
    // do registro do script (Leitor), e os modos /ler e /capturas do .exe.
    public class DesinstaladorTestes
    {
        /// <summary>
        /// The built uninstaller, used only by the last test for its /ler and /capturas modes.
        /// </summary>
        static readonly string Exe = Path.Combine(Programas.Build, "Desinstalador", "NORLATIA-Desinstalador.exe");

        /// <summary>
        /// Search output as the script prints it: free text first, then one "ACHADO kind value"
        /// line per finding; the data line carries a file count, a byte total (3000) and a folder
        /// whose name holds a space.
        /// </summary>
        const string PROCURA = "NORLATIA Commerce neste computador:\n  encontrado: servico NorlatiaServidor (ligado)\n" +
            "ACHADO servico ligado\nACHADO regra NORLATIA servidor da loja (8443)\nACHADO regra NORLATIA pareamento (8444)\n" +
            "ACHADO aberto NORLATIA PDV\nACHADO servidor C:\\Program Files\\NORLATIA\\servidor-loja\n" +
            "ACHADO pdv C:\\Program Files\\NORLATIA\\programas\\NORLATIA PDV-win32-x64\nACHADO versoes 1\nACHADO atalhos 2\n" +
            "ACHADO itens 4\nACHADO desinstaladores 2\nACHADO dados 3 3000 C:\\ProgramData\\Norlatia loja\n" +
            "ACHADO pareamento C:\\Users\\caixa\\NORLATIA PDV\\norlatia-computador\nACHADO backup D:\\Copias";

        // Registros como o script os escreve: os passos 1 e 2, a cópia (só apagando), e o resto.
        const string INICIO = "1/{T} fechando o PDV e a Retaguarda\n  fechado: NORLATIA PDV\n2/{T} parando o servidor da loja\nParando o servidor da loja...\n";
        /// <summary>
        /// The copy step halfway, at 1000 of 3000 bytes; it only appears in logs where the data is
        /// being deleted.
        /// </summary>
        const string COPIA = "3/7 copia de seguranca dos dados para D:\\Copias\\antes-de-desinstalar-1\nCOPIA 1/3 arquivos 1000/3000 bytes\n";
        /// <summary>
        /// The copy's last progress line and its summary; Leitor takes the count 3 from the summary
        /// into CopiaFeita.
        /// </summary>
        const string COPIOU = "COPIA 3/3 arquivos 3000/3000 bytes\n  copia feita: 3 arquivos em D:\\Copias\\antes-de-desinstalar-1\n";
        /// <summary>
        /// Steps 4 and 5 with two firewall lines; Leitor turns those two lines into the firewall
        /// step's "2 regras removidas".
        /// </summary>
        const string MEIO = "4/{T} removendo o servico do Windows\n  removido: servico NorlatiaServidor\n5/{T} removendo as regras do firewall\n" +
            "  removida: regra do firewall NORLATIA servidor da loja (8443)\n  removida: regra do firewall NORLATIA pareamento (8444)\n";
        /// <summary>
        /// The last step's number equals the total, so both are {T}; ITENS reports items done out
        /// of items planned.
        /// </summary>
        const string ARQUIVOS = "{T}/{T} removendo os arquivos\n  removido: servidor da loja (C:\\Program Files\\NORLATIA\\servidor-loja)\nITENS 1/2\n";

        /// <summary>
        /// Exit code 0, so the parse succeeds.
        /// </summary>
        static Inventario Inv() { return Inventario.Ler(PROCURA.Split('\n'), 0); }

        /// <summary>
        /// Builds the steps from the same inventory, replays the log into them and closes with exit
        /// code 0; the steps come back through out, so tests can inspect the objects Leitor
        /// changed.
        /// </summary>
        static Leitor Reler(string log, bool apagar, out List<Passo> passos)
        {
            // PastaBackup matches the folder in COPIA, so the copy lines point at the planned
            // destination.
            passos = Roteiro.Montar(Inv(), new Escolhas { ApagarDados = apagar, PastaBackup = @"D:\Copias" });
            Leitor l = new Leitor(passos);
            // Deleting adds the pairing step, so the script counts 7 steps, otherwise 6; {T} must
            // match or the step headers would not line up with the plan.
            foreach (string linha in log.Replace("{T}", apagar ? "7" : "6").Split('\n')) l.Linha(linha);
            l.Terminar(0);
            return l;
        }

        [Fact]
        public void InventarioLeAsLinhasAchadoEFalhaComParouOuCodigo()
        {
            // ItensParaRemover is the total that the remove step later counts against
            // (com[6].Total below).
            Inventario i = Inv();
            Assert.Equal(6, i.ItensParaRemover);
            Assert.Equal(@"C:\ProgramData\Norlatia loja", i.Dados); // the folder's name may hold spaces
            Assert.False(i.Nada);

            // Only the "Nada ..." header decides Nada: a zero count and a backup line alone do not
            // count as something to remove.
            Assert.True(Inventario.Ler(new[] { "Nada do NORLATIA Commerce para remover neste computador.", "ACHADO atalhos 0", "ACHADO backup C:\\B" }, 0).Nada);
            // A "PAROU:" line turns into the failure message itself, without its prefix.
            Assert.Equal("sem acesso", Assert.Throws<FalhaDeInstalacao>(() => Inventario.Ler(new[] { "ACHADO servico ligado", "PAROU: sem acesso" }, 1)).Message);
            // A nonzero exit code fails the parse even when the output looks complete, and the
            // message quotes the code.
            Assert.Contains("código 3", Assert.Throws<FalhaDeInstalacao>(() => Inventario.Ler(PROCURA.Split('\n'), 3)).Message);
        }

        [Fact]
        public void RoteiroMontaOsPassosNaOrdemDoScriptEGeralPesaCadaUm()
        {
            // Carimbo is set, probably for the backup folder's name; it changes neither the order
            // nor the totals checked here.
            Escolhas apagando = new Escolhas { ApagarDados = true, PastaBackup = "B", Carimbo = "1" };
            List<Passo> com = Roteiro.Montar(Inv(), apagando);
            // The pairing step only exists when deleting, so the remove step is index 6 here and
            // index 5 without deleting.
            Assert.Equal("fechar parar copia servico firewall pareamento remover", string.Join(" ", com.Select(p => p.Tipo)));
            // The copy's byte total comes from the inventory's data line (3000), so copy progress
            // can be weighed in bytes.
            Assert.Equal(3000, com[2].BytesTotal);
            Assert.Equal(6, com[6].Total);

            // Default Escolhas do not delete, so the copy step stays in the list but starts
            // Pulado.
            List<Passo> sem = Roteiro.Montar(Inv(), new Escolhas());
            Assert.Equal("fechar parar copia servico firewall remover", string.Join(" ", sem.Select(p => p.Tipo)));
            // Keeping the skipped copy in the list keeps step numbers equal to the script's "3/6".
            Assert.Equal(EstadoDoPasso.Pulado, sem[2].Estado);

            // Nada andou: 0; a cópia pulada conta feita, mas não pesa; um passo com contagem conta pela fração.
            Assert.Equal(0, Roteiro.Geral(sem));
            // An empty list gives 0, not a division by zero.
            Assert.Equal(0, Roteiro.Geral(new List<Passo>()));
            // Example: fechar is done and the copy is running at 1500 of 3000 bytes, so Geral =
            // (Peso0 + 0.5 * Peso2) / sum of all weights.
            com[0].Estado = EstadoDoPasso.Feito;
            com[2].Estado = EstadoDoPasso.Andando;
            com[2].ComContagem = true;
            com[2].Bytes = 1500;
            // The fraction counts only while ComContagem is set, and the comparison uses 6 decimal
            // places.
            Assert.Equal((com[0].Peso + com[2].Peso * 0.5) / com.Sum(p => p.Peso), Roteiro.Geral(com), 6);
            foreach (Passo p in com) p.Estado = EstadoDoPasso.Feito;
            // Every step done gives exactly 1.
            Assert.Equal(1, Roteiro.Geral(com));
        }

        [Fact]
        public void LeitorDosRegistros()
        {
            // Filled by Reler through out, then checked against what the Leitor set.
            List<Passo> ps;
            // Tudo certo, apagando os dados.
            Leitor l = Reler(INICIO + COPIA + COPIOU + MEIO + "6/7 desligando o pareamento deste usuario\n  renomeado: pareamento NORLATIA PDV (x) -> y\n" +
                ARQUIVOS + "  apagando os dados da loja\nITENS 2/2\nRemovido: 2 itens.\nPronto: o NORLATIA Commerce foi removido deste computador.", true, out ps);
            // A null Erro means success: every step was announced and the log ends with "Pronto".
            Assert.Null(l.Erro);
            Assert.True(ps.All(p => p.Estado == EstadoDoPasso.Feito));
            // Removidos comes from "Removido: 2 itens.", CopiaFeita from "3 arquivos" and
            // Renomeados from the single "renomeado:" line.
            Assert.Equal(new long[] { 2, 3, 1 }, new long[] { l.Removidos, l.CopiaFeita, l.Renomeados });
            // Index 4 is the firewall step in the 7-step plan.
            Assert.Equal("2 regras removidas", ps[4].Detalhe);
            Assert.Equal(1, Roteiro.Geral(ps));

            // Sem "Pronto": não é sucesso, mesmo com código 0.
            l = Reler(INICIO + "3/6 copia de seguranca: nao precisa (os dados ficam)\n" + MEIO + ARQUIVOS, false, out ps);
            // Steps are all announced here, but the missing final "Pronto" line is enough to fail,
            // whatever the exit code.
            Assert.Equal("O desinstalador terminou sem dizer que concluiu (código 0).", l.Erro);

            // Um passo que o script nunca anunciou também não é sucesso.
            l = Reler(INICIO + "3/6 copia de seguranca: nao precisa (os dados ficam)\n" + ARQUIVOS + "Removido: 1 itens.\nPronto: o NORLATIA Commerce foi removido deste computador.", false, out ps);
            // MEIO is left out, so steps 4 and 5 never appear, even though the log ends with
            // "Pronto".
            Assert.StartsWith("O desinstalador não informou todos os passos", l.Erro);
            // Skip(3).Take(2) picks steps 4 and 5; unannounced steps are marked NaoFeito with a
            // fixed detail, not left pending.
            Assert.True(ps.Skip(3).Take(2).All(p => p.Estado == EstadoDoPasso.NaoFeito && p.Detalhe == "não informado pelo desinstalador"));
        }

        [Fact]
        public void LerRelêUmRegistroGravadoEAsCapturasSaem()
        {
            // Each run gets a fresh temporary folder for the log, the search file and the
            // screenshots.
            string d = Programas.Temporaria(), log = Path.Combine(d, "d.log"), procura = Path.Combine(d, "p.txt");
            File.WriteAllText(procura, PROCURA);
            // Remoção pela metade: o que ficou vai para o passo de remover.
            File.WriteAllText(log, (INICIO + "3/6 copia de seguranca: nao precisa (os dados ficam)\n" + MEIO + ARQUIVOS +
                "  NAO removido: NORLATIA PDV (C:\\P) - algum programa ainda usa\nITENS 2/2\nRemovido: 1 itens.\nATENCAO: nao consegui remover tudo").Replace("{T}", "6"));
            // /codigo passes the script's exit code, which is 0 here, so the failure must come
            // from the log's content.
            Programas.Saida s = Programas.Rodar(Exe, "/ler:" + log + " /procura:" + procura + " /codigo:0", null);
            Assert.Equal(0, s.Codigo);
            // The executable prints one "PASSO n/total state | title | detail" line per step; the
            // copy step was skipped.
            Assert.Contains("PASSO 3/6 Pulado", s.Texto);
            Assert.Contains("PASSO 6/6 Falhou | Remover os programas e os atalhos | 1 de 2 itens removidos", s.Texto);
            // The ATENCAO line leaves "Removido: 1" of 2 items, so the run ends in error even with
            // code 0; CR characters are stripped so the check holds whatever the line endings.
            Assert.Contains("FIM erro\nERRO Nem tudo foi removido.", s.Texto.Replace("\r", ""));

            // Screenshot mode writes PNG files into the given folder and exits with 0.
            Assert.Equal(0, Programas.Rodar(Exe, "/capturas:" + Path.Combine(d, "c"), null).Codigo);
            // The count of 15 is fixed by the executable's set of screens.
            Assert.Equal(15, Directory.GetFiles(Path.Combine(d, "c"), "*.png").Length);
        }
    }
}
