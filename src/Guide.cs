namespace DorvoTix
{
    // O que o revendedor faz na TV, em cada situação, em poucas palavras.
    static class Guide
    {
        /// <summary>
        /// showIp is true where the TV must be given this PC's IP, which the form shows in large
        /// type.
        /// </summary>
        public static (string title, string guide, bool showIp) Text(FoundTv tv, Readiness r)
        {
            switch (r)
            {
                case Readiness.Ready:
                    return ("TV pronta", "A TV está em modo desenvolvedor com este computador.", false);
                case Readiness.NotDeveloper:
                    return ("Ligue o modo desenvolvedor",
                        "Na TV, abra Apps e digite 1 2 3 4 5 no controle. Ligue o Modo desenvolvedor, digite o IP abaixo e confirme. Depois desligue a TV e ligue de novo.", true);
                case Readiness.WrongIp:
                    return ("A TV está ligada a outro computador",
                        "O modo desenvolvedor aponta para " + tv.DeveloperIp + ". Na TV, abra Apps, digite 1 2 3 4 5, troque pelo IP abaixo e confirme. Depois desligue a TV e ligue de novo.", true);
                case Readiness.NeedsRestart:
                    return ("Reinicie a TV",
                        "O modo desenvolvedor já está certo. Desligue a TV no controle, espere 10 segundos e ligue de novo: o programa confere sozinho.", false);
                default:
                    return ("Não consegui conferir a TV",
                        "A TV não respondeu como esperado. Confira se ela está ligada e no mesmo Wi-Fi, ou procure de novo.", false);
            }
        }

        // Nenhuma TV achada: o que conferir antes de procurar de novo.
        public static string NoTv(int alive, string prefix)
        {
            return (alive <= 1 ? "Só este computador respondeu na rede " + prefix + ".x: o Wi-Fi pode ser de visitantes, que isola os aparelhos. " : "")
                + "Ligue a TV e deixe no mesmo Wi-Fi deste computador (na TV: Configurações > Geral > Rede). Depois clique em Procurar de novo, ou digite o IP da TV.";
        }
    }
}
