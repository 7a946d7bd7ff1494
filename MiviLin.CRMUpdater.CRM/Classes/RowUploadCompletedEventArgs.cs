/*
 * Event data for a finished row upload, carrying the row's index and a message, both fixed at
 * construction.
 */
using System;
namespace MiviLin.CRMUpdater.CRM
{
    public class RowUploadCompletedEventArgs : EventArgs
    {
        public int RowIndex { get; private set; }
        public string Message { get; private set; }
        public RowUploadCompletedEventArgs( int row, string message )
        {
            RowIndex = row;
            Message = message;
        }
    }
}
