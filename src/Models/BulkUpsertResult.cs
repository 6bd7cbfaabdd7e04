namespace NorreRio.Models
{
    /// <summary>
    /// Totals of one batched posting upload (FastapiAppHelper.BulkUpsert*Async).
    /// </summary>
    public class BulkUpsertResult
    {
        public int Upserted { get; set; }
        public int Updated { get; set; }
        public bool SyncCallMade { get; set; }
        public int SyncRowsUpserted { get; set; }
        public string? SyncError { get; set; }
    }
}
