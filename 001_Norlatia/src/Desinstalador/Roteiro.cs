using System;
using System.Collections.Generic;
using System.IO;
using Norlatia.Instalador;

namespace Norlatia.Desinstalador
{
    // O que a procura (-SoProcurar) achou neste computador.
    public sealed class Inventario
    {
        // "ausente" quando não há serviço; senão "ligado" ou "parado".
        public string Servico = "ausente";
        public readonly List<string> Regras = new List<string>();
        public readonly List<string> Abertos = new List<string>();
        public readonly List<string> Pareamentos = new List<string>();
        public bool TemServidor, TemPdv, TemRetaguarda, TemDados;
        public int VersoesGuardadas, Atalhos, Itens, Desinstaladores, ItensParaRemover;
        public long ArquivosDosDados, BytesDosDados;
        // -1: não deu para medir.
        public long LivreNoDisco = -1;
        // Os lugares do instalador no Windows; a procura troca os dados e a pasta da cópia.
        public string Norlatia = @"C:\Program Files\NORLATIA";
        public string Dados = @"C:\ProgramData\Norlatia";
        public string PastaBackup = @"C:\NORLATIA-Backup";

        public bool Nada
        {
            get
            {
                return Servico == "ausente" && Regras.Count == 0 && !TemServidor && !TemPdv && !TemRetaguarda && !TemDados
                    && VersoesGuardadas + Atalhos + Itens + Desinstaladores == 0;
            }
        }

        // Lê as linhas "ACHADO <o quê> <valor>" do script; as outras são para gente.
        public static Inventario Ler(IEnumerable<string> linhas, int codigo)
        {
            Inventario inv = new Inventario();
            string parou = null;
            foreach (string l in linhas)
            {
                if (l.StartsWith("PAROU: ")) parou = l.Substring(7);
                if (!l.StartsWith("ACHADO ")) continue;
                string[] campos = l.Substring(7).Split(new[] { ' ' }, 2);
                string valor = campos.Length > 1 ? campos[1] : "";
                switch (campos[0])
                {
                    case "servico": inv.Servico = valor; break;
                    case "regra": inv.Regras.Add(valor); break;
                    case "aberto": inv.Abertos.Add(valor); break;
                    case "servidor": inv.TemServidor = true; break;
                    case "pdv": inv.TemPdv = true; break;
                    case "retaguarda": inv.TemRetaguarda = true; break;
                    case "versoes": inv.VersoesGuardadas = int.Parse(valor); break;
                    case "atalhos": inv.Atalhos = int.Parse(valor); break;
                    case "itens": inv.Itens = int.Parse(valor); break;
                    case "desinstaladores": inv.Desinstaladores = int.Parse(valor); break;
                    case "pareamento": inv.Pareamentos.Add(valor); break;
                    case "backup": inv.PastaBackup = valor; break;
                    case "norlatia": inv.Norlatia = valor; break;
                    case "dados":
                        // <arquivos> <bytes> <pasta>: a pasta pode ter espaços, fica por último.
                        string[] d = valor.Split(new[] { ' ' }, 3);
                        inv.TemDados = true;
                        inv.ArquivosDosDados = long.Parse(d[0]);
                        inv.BytesDosDados = long.Parse(d[1]);
                        inv.Dados = d[2];
                        break;
                }
            }
            if (parou != null || codigo != 0) throw new FalhaDeInstalacao(parou ?? "a procura terminou com o código " + codigo + ".");
            inv.ItensParaRemover = inv.Itens + inv.Desinstaladores;
            return inv;
        }

        // Espaço livre no disco da pasta, em bytes; -1 se não deu para ver.
        public static long Livre(string pasta)
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pasta))).AvailableFreeSpace; }
            catch { return -1; }
        }
    }

    // O que a pessoa escolheu na janela.
    public sealed class Escolhas
    {
        public bool ApagarDados;
        public string PastaBackup;
        // Vai para o script (-Carimbo) e dá nome à cópia, ao pareamento guardado e ao registro.
        public string Carimbo = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        public string DestinoDaCopia { get { return Path.Combine(PastaBackup, "antes-de-desinstalar-" + Carimbo); } }
        // O mesmo nome que o instalador dá ao pareamento que ele tira do caminho.
        public string PareamentoAntigo { get { return "norlatia-computador.antigo-" + Carimbo; } }
    }

    // Um passo do roteiro do script, como a tela mostra.
    public sealed class Passo
    {
        public string Tipo, Nome, Detalhe = "";
        // Quanto o passo pesa na barra geral.
        public int Peso;
        public EstadoDoPasso Estado;
        public long Feitos, Total, Bytes, BytesTotal;
        // O script mandou contagem (COPIA ou ITENS).
        public bool ComContagem;

        // A cópia anda pelos bytes; a remoção, pelos itens.
        public double Fracao
        {
            get { return BytesTotal > 0 ? (double)Bytes / BytesTotal : Total > 0 ? (double)Feitos / Total : 0; }
        }
    }

    public static class Roteiro
    {
        // Os passos na ordem em que o script os anuncia ("P/T ..."): o pareamento só
        // quando os dados são apagados; sem apagar, a cópia fica pulada.
        public static List<Passo> Montar(Inventario inv, Escolhas e)
        {
            List<Passo> l = new List<Passo>();
            l.Add(new Passo { Tipo = "fechar", Nome = "Fechar o PDV e a Retaguarda", Peso = 1 });
            l.Add(new Passo { Tipo = "parar", Nome = "Parar o servidor da loja", Peso = 1 });
            Passo copia = new Passo { Tipo = "copia", Nome = "Cópia de segurança dos dados", Peso = e.ApagarDados ? 6 : 0, Total = inv.ArquivosDosDados, BytesTotal = inv.BytesDosDados };
            if (!e.ApagarDados) { copia.Estado = EstadoDoPasso.Pulado; copia.Detalhe = "não precisa: os dados ficam"; }
            l.Add(copia);
            l.Add(new Passo { Tipo = "servico", Nome = "Remover o serviço do Windows", Peso = 1 });
            l.Add(new Passo { Tipo = "firewall", Nome = "Remover as regras do firewall", Peso = 1 });
            if (e.ApagarDados) l.Add(new Passo { Tipo = "pareamento", Nome = "Desligar o pareamento deste usuário", Peso = 1 });
            l.Add(new Passo { Tipo = "remover", Nome = e.ApagarDados ? "Remover os programas e os dados" : "Remover os programas e os atalhos", Peso = 3, Total = inv.ItensParaRemover });
            return l;
        }

        // Quanto do todo já foi, de 0 a 1, pelo peso de cada passo.
        public static double Geral(List<Passo> passos)
        {
            double feito = 0, total = 0;
            foreach (Passo p in passos)
            {
                total += p.Peso;
                if (p.Estado == EstadoDoPasso.Feito || p.Estado == EstadoDoPasso.Pulado) feito += p.Peso;
                else if (p.ComContagem) feito += p.Peso * p.Fracao;
            }
            return total > 0 ? feito / total : 0;
        }

        // "a, b e c"
        public static string Juntar(List<string> itens)
        {
            if (itens.Count < 2) return string.Join("", itens.ToArray());
            return string.Join(", ", itens.GetRange(0, itens.Count - 1).ToArray()) + " e " + itens[itens.Count - 1];
        }
    }
}
