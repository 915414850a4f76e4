/*
 * Two fixed roles: Initiateur is 0, Repondeur is 1.
 */
namespace TelmeNex
{
    public enum RoleNoise
    {
        Initiateur = 0,
        Repondeur = 1,
    }
}
