/*
 * Three outcomes; Clean is value 0, the enum default, then Infected 1 and Error 2.
 */
namespace DORMEVEL.WinForms
{
    public enum Verdict { Clean, Infected, Error }
}
