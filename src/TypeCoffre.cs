using System.Security.Cryptography;

namespace TelmeNex
{
    /// <summary>Les types d'artefact du format de coffre v1.</summary>
    public enum TypeCoffre : byte
    {
        /// <summary>Coffre d'un compte, profil.tgz dedans.</summary>
        Compte = 1,
        /// <summary>Le coffre des comptes, comptes.json dedans.</summary>
        Comptes = 2,
        /// <summary>Les réglages du lanceur, reglages.json dedans.</summary>
        Reglages = 3,
        /// <summary>Le coffre de l'annuaire partagé d'un ordinateur, annuaire.json dedans.</summary>
        Chest = 4,
        /// <summary>
        /// The underlying type is byte and the numbers belong to the v1 format, so never renumber
        /// or reuse one.
        /// </summary>
        Infos = 5,
    }
}
