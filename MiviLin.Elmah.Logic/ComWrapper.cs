/*
 * Gets the computer's fully qualified DNS name from Windows by calling GetComputerNameEx in
 * kernel32 through P/Invoke, and returns it as a string.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace MiviLin.Elmah.Logic
{
    /// <summary>
    /// Wraps the native methods needed to get the computer's fully qualified DNS name.
    /// </summary>
    public class ComWrapper
    {
        enum COMPUTER_NAME_FORMAT
        {
            ComputerNameDnsFullyQualified = 3
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, [Out] StringBuilder lpBuffer, ref uint lpnSize);

        public static string ComputerFullDnsName()
        {
            StringBuilder sbDnsFullyQualified = new StringBuilder(255);
            // lpnSize is passed by reference: going in, it gives the buffer's size in characters,
            // which matches the StringBuilder's capacity of 255, and the call updates it.
            uint lpnSize = 255;
            GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified, sbDnsFullyQualified, ref lpnSize);
            return sbDnsFullyQualified.ToString();
        }
    }
}
