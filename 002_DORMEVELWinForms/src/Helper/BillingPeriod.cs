/*
 * Two billing intervals; Monthly is value 0, the enum default, and Yearly is 1.
 */
using DORMEVEL.WinForms.Core;

namespace DORMEVEL.WinForms.Helper
{
    public enum BillingPeriod { Monthly, Yearly }
}
