/*
 * Contract for sources that supply their data as a DataTable.
 */
using System.Data;

namespace Dashboard {
    public interface IDataTableProvider {
        DataTable GetData();
    }
}
