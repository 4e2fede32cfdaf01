/*
 * Groups five public string settings, each initialized to an empty string so none starts null.
 */
namespace TalsaNia
{
    internal sealed class AgentConfig
    {
        public string DeviceId = "";
        public string VideoFolder = "";
        public string WarehouseReturnFolder = "";
        public string WarehousePackingFolder = "";
        public string WarehouseAppealFolder = "";
    }
}
