/*
 * Event data for an updater error: the exception plus row and column indices, fixed at
 * construction, with the constructor taking the row before the column.
 */
using System;

namespace MiviLin.CRMUpdater.CRM
{
    public class UpdaterErrorEventArgs : EventArgs
    {
        public int ColumnIndex { get; private set; }
        public int RowIndex { get; private set; }
        public Exception Exception { get; private set; }

        public UpdaterErrorEventArgs( Exception ex, int rowindex, int colindex )
        {
            Exception = ex;
            RowIndex = rowindex;
            ColumnIndex = colindex;
        }
    }
}
