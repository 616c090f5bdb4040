namespace MITEVEX.Models.EngineModels;

/// <summary>
/// Ties the orders of one batch together: requests with the same Guid are released at once by
/// ManualResetEvent, and Id is each request's place in the batch.
/// </summary>
public class SyncHelper
{
    public Guid Guid { get; init; }
    public int Id { get; init; }
    public ManualResetEvent ManualResetEvent { get; init; } = new(false);
}
