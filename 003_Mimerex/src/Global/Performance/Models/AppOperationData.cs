namespace Mimerex.Global.Performance.Models
{
    /// <summary>
    /// A named value recorded with a measurement (the ticket id, the device ...).
    /// </summary>
    public class AppOperationData
    {
        public AppOperationData()
        {
        }

        public AppOperationData(string dataName, int value)
        {
            DataName = dataName;
            IntDataValue = value;
        }

        public AppOperationData(string dataName, string value)
        {
            DataName = dataName;
            TextDataValue = value;
        }

        public string DataName { get; set; }
        public int? IntDataValue { get; set; }
        public string TextDataValue { get; set; }
    }
}
