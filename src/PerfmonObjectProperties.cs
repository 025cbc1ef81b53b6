using System;

namespace PerfmonImportExport {
    /// <summary>
    /// One counter instance of a perfmon CSV, parsed from its \\MACHINE\Category(Instance)\Counter
    /// path.
    /// </summary>
    public class PerfmonObjectProperties {
        public int instanceId;
        public String machineName;
        public String categoryName;
        public String counterName;
        public String instanceName;

        // In the column order of TSL_StagingTableForPerfmonImports; cumulativeValue stays empty.
        public Object [] ReturnItemsAsArray () {
            return new Object [] { instanceId, machineName, categoryName, counterName, instanceName };
        }
    }
}
