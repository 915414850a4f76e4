namespace TelmeNex
{
    // Proxy d'un compte ; validé par ReglagesCompte.Valider.
    public sealed class ProxyCompte
    {
        public string Type;         // "socks5" ou "http"
        public string Hote;
        /// <summary>
        /// Valider requires 1 to 65535.
        /// </summary>
        public int Port;
        public string Utilisateur;  // null = sans identifiant
        public string MotDePasse;
    }
}
