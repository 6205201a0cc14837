/*
 * Declares an empty service class that has only a parameterless constructor.
 */
namespace DORMEVEL.WinForms.Service
{
    class ScannerService
    {
        public ScannerService()
        {
        }
    }
}
