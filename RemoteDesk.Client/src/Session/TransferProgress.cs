namespace RemoteDesk.Client.Session;

public enum TransferState { Running, Completed, Failed, Cancelled }

/// <summary>
/// One progress report of a file transfer. Key names the transfer (FileTransfer instance,
/// direction and id), so a list can update the same row.
/// </summary>
public sealed record TransferProgress(string Key, string FileName, bool Outgoing, long BytesDone, long TotalBytes,
    TransferState State, string? Error = null);
