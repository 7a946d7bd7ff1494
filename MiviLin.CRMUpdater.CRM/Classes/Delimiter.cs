/*
 * Pairs a display text with the delimiter character it stands for.
 */
namespace MiviLin.CRMUpdater.CRM
{
    public class Delimiter
    {
        public string Text { get; set; }
        public char Char { get; set; }
    }
}
