/*
 * Immutable record holding a connection's elapsed time, bytes uploaded and downloaded, CPU
 * percentage and memory bytes.
 */
namespace JalnoRia.Windows.Services;

public sealed record ConnectionStats(
    TimeSpan Elapsed,
    long UploadedBytes,
    long DownloadedBytes,
    double CpuPercent,
    long MemoryBytes);
