using System.Collections.Concurrent;

namespace MediaManager.Core;

/// <summary>One step of an analysis pass; <paramref name="Done"/> out of <see cref="Total"/>.</summary>
public sealed record AnalyzeProgress(long Done, long Total, string Current);

/// <summary>
/// Fills in what the details panel shows for an image: its camera, whether it is
/// a screenshot, where it was taken and its aspect ratio.
/// </summary>
public static class PhotoAnalyzer
{
    /// <summary>
    /// Analyses every image that does not have fresh details yet, one small page at
    /// a time so memory stays flat on a collection of any size.
    /// </summary>
    public static Task RunPendingAsync(Catalog catalog, IProgress<AnalyzeProgress>? progress,
        CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var total = catalog.ImagesNeedingDetailsCount();
            long done = 0;
            long lastId = 0;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var page = catalog.ImagesNeedingDetails(PageSize, lastId);
                if (page.Count == 0) break;
                lastId = page[^1].Id;

                var rows = new (MediaFile File, PhotoDetails Details)[page.Count];
                Parallel.For(0, page.Count, new ParallelOptions { MaxDegreeOfParallelism = Threads, CancellationToken = ct }, i =>
                {
                    var file = page[i];
                    rows[i] = (file, PhotoDetailsReader.Read(file.Path, file.Name));
                });
                catalog.SetDetails(rows);

                done += page.Count;
                progress?.Report(new AnalyzeProgress(done, total, page[^1].Path));
            }
            progress?.Report(new AnalyzeProgress(done, total, ""));
        }, ct);
    }

    private const int PageSize = 400;
    private const int Threads = 4;
}
