namespace Torrenix.CeniReload.Storage
{
    /// <summary>
    /// Outcome of VaultRepository.SaveSnapshotWithStatus. AutoSaveRoutine picks its chat message
    /// from it; anything but Saved or AllSlotsLocked is reported as an error.
    /// </summary>
    public enum SaveSlotResult
    {
        Saved,
        AllSlotsLocked,
        Failed
    }
}
