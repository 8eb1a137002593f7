namespace GalneZo.Common.DataAccess
{
    /// <summary>
    /// Names of the ShardConfiguration rows read through DataStore.GetShardConfigurationValue.
    /// </summary>
    public static class ShardConfigurationValueType
    {
        public const string DatabaseRevision = "DatabaseRevision";
    }
}
