/*
 * Holds an administrator's machine-filter settings as plain properties: machine and group filter
 * text, group filter id, rows per page and active view id; Dispose does nothing.
 */
using System;
using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Api.Helpers
{
    public class AdminMachFilter : IDisposable
    {
        #region Properties

        public string MachineFilter { get; set; }
        public int RowsPerPage { get; set; }
        public string GroupFilter { get; set; }
        public decimal GroupFilterId { get; set; }

        public decimal ActiveViewId { get; set; }

        #endregion

        #region Methods

        public void Dispose()
        {
        }

        #endregion
    }
}
