namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Тип историйной записи
    /// </summary>
    public enum DataRecordType
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps their numbers.
        /// </summary>
        Export = 0,
        Import = 1
    }
}
