/*
 * A plain data holder carrying a state string and an integer Pid.
 */
namespace TelmeNex {

public sealed class ResultatOuverture
{
    public string Etat;
    public int Pid;
}

}
