using System;
using System.Text.RegularExpressions;

namespace Norlatia.Suporte {
    // Os tipos do problema: o código vai para o chamado (e para /tipo:), o rótulo para a lista.
    // As duas listas andam na mesma ordem.
    public static class TiposDoProblema {
        public static readonly string[] Codigos = {
            "CAIXA", "IMPRESSORA", "FISCAL", "CARTAO", "COMUNICACAO", "BALANCA", "CADASTRO", "LENTIDAO", "OUTRO" };
        public static readonly string[] Rotulos = {
            "Caixa (PDV) não abre ou trava", "Impressora ou etiqueta", "Nota fiscal (NFC-e / NF-e)",
            "Cartão / TEF", "Comunicação com o servidor", "Balança ou leitor", "Cadastro, preço ou estoque",
            "Lentidão", "Outro" };

        // -1 quando o código não existe; sem diferença de maiúsculas, como as opções.
        public static int Indice(string codigo) {
            for (int i = 0; i < Codigos.Length; i++)
                if (string.Equals(Codigos[i], codigo, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }

    // O que dizer quando nenhum técnico foi avisado pelo sistema. O contato vem do suporte.json
    // e pode faltar (null): aí a frase fica sem ele.
    public static class AvisoSemTecnico {
        static string Pelo(string contato) {
            return string.IsNullOrEmpty(contato) ? "ao suporte YANDÉ" : "ao suporte YANDÉ pelo **" + contato + "**";
        }

        // semHub: o chamado chegou ao servidor da loja, mas a central ainda não deu número.
        public static string NaTelaDoCodigo(string contato, bool semHub) {
            if (semHub)
                return "**O chamado ainda não chegou à central do suporte.** Se ninguém falar com você em alguns minutos, "
                    + "passe o código " + Pelo(contato) + ".";
            return "**Nenhum técnico foi avisado deste chamado.** Passe o código " + Pelo(contato) + ".";
        }

        public static string NoAtalhoSemServidor(string contato) {
            return "**Este computador não está ligado ao servidor da loja**, então o chamado não chega sozinho a um técnico.\n"
                + "Se seguir, o código aparece aqui e você mesmo o passa " + Pelo(contato) + ".";
        }
    }

    // A nota do chamado vai para o técnico: tira o que a dica proíbe (senha, código, dados de cliente).
    public static class NotaDoChamado {
        const string TIRADO = "[removido]";
        // "senha 1234", "pin: 99", "password=abc": a palavra fica, o que vem depois sai.
        static readonly Regex SENHA  = new Regex(@"\b(senha|password|pin)\b\s*(?:[:=]|é)?\s*\S+", RegexOptions.IgnoreCase);
        static readonly Regex EMAIL  = new Regex(@"\S+@\S+\.\S+");
        // Quatro ou mais dígitos, com ou sem pontos, traços, barras e espaços: códigos, CPF,
        // CNPJ, cartão, telefone.
        static readonly Regex NUMERO = new Regex(@"\d(?:[\s./-]?\d){3,}");

        public static string Limpar(string nota) {
            if (string.IsNullOrEmpty(nota)) return nota;
            string t = SENHA.Replace(nota, "$1 " + TIRADO);
            t = EMAIL.Replace(t, TIRADO);
            return NUMERO.Replace(t, TIRADO);
        }
    }
}
