using System.Numerics;

namespace MediaManager.Core;

/// <summary>Files that hold one picture: the one to keep, then the copies a review may recycle.</summary>
public sealed record DuplicateGroup(MediaFile Keeper, IReadOnlyList<MediaFile> Duplicates);

/// <summary>
/// Finds photos that look alike. A difference hash is a picture's shape, so two
/// whose fingerprints differ in only a few bits are near-identical; a colour gap
/// then keeps a black picture away from a white one that share its outline.
/// </summary>
public sealed class SimilarFinder
{
    private readonly Catalog _catalog;

    public SimilarFinder(Catalog catalog) => _catalog = catalog;

    /// <summary>
    /// Picture pairs whose shape fingerprints differ by no more than
    /// <paramref name="similarity"/>'s threshold. Each pair's colours must also
    /// agree, so a black picture stays apart from a white one sharing its shape.
    /// The largest and oldest file of each group heads it as the original.
    /// </summary>
    public Task<IReadOnlyList<DuplicateGroup>> FindAsync(Similarity similarity,
        CancellationToken ct = default)
        => Task.Run(() => Find((int)similarity, ct), ct);

    /// <summary>The number of bits that differ between two difference hashes.</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>
    /// The widest per-channel gap between the average colours of two pictures. Near
    /// zero for pictures of the same subject and much higher for ones whose only tie
    /// is a common outline, such as a black picture and its white negative.
    /// </summary>
    public static int ColorGap(ulong a, ulong b)
    {
        var worst = 0;
        for (var channel = 0; channel < 7; channel++)
        {
            var ca = (int)((a >> (8 * channel)) & 0xFF);
            var cb = (int)((b >> (8 * channel)) & 0xFF);
            worst = Math.Max(worst, Math.Abs(ca - cb));
        }
        return worst;
    }

    private IReadOnlyList<DuplicateGroup> Find(int threshold, CancellationToken ct)
    {
        var all = _catalog.DHashes();
        var parent = Enumerable.Range(0, all.Count).ToArray();

        int Root(int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }

        // Each file's shape is cut into threshold+1 slices of adjacent bits. Two
        // shapes within the threshold agree exactly on at least one of those slices,
        // so grouping by slice finds every true pair without comparing all of them.
        const int BucketCap = 4000;
        var colorThreshold = 8 + threshold * 4;
        var slices = threshold + 1;
        var (start, width) = Layout(slices);

        for (var s = 0; s < slices; s++)
        {
            ct.ThrowIfCancellationRequested();
            var mask = width[s] == 64 ? ~0UL : (1UL << width[s]) - 1;
            var buckets = new Dictionary<ulong, List<int>>();
            for (var i = 0; i < all.Count; i++)
            {
                var slice = (all[i].Dhash >> start[s]) & mask;
                if (!buckets.TryGetValue(slice, out var bucket)) buckets[slice] = bucket = new List<int>(2);
                bucket.Add(i);
            }
            // A slice shared by thousands of plain pictures is a flat colour, not a
            // lead worth following; checking it would compare them all pair by pair.
            foreach (var bucket in buckets.Values)
            {
                if (bucket.Count < 2 || bucket.Count > BucketCap) continue;
                for (var x = 0; x < bucket.Count; x++)
                    for (var y = x + 1; y < bucket.Count; y++)
                    {
                        if (Distance(all[bucket[x]].Dhash, all[bucket[y]].Dhash) <= threshold
                            && ColorGap(all[bucket[x]].Color, all[bucket[y]].Color) <= colorThreshold)
                            parent[Root(bucket[x])] = Root(bucket[y]);
                    }
            }
        }

        var byRoot = new Dictionary<int, List<long>>();
        for (var i = 0; i < all.Count; i++)
        {
            var r = Root(i);
            if (!byRoot.TryGetValue(r, out var ids)) byRoot[r] = ids = new List<long>();
            ids.Add(all[i].Id);
        }

        var groups = new List<DuplicateGroup>();
        foreach (var ids in byRoot.Values.Where(c => c.Count > 1))
        {
            ct.ThrowIfCancellationRequested();
            var files = ids.Select(_catalog.Get).OfType<MediaFile>().ToList();
            if (files.Count < 2) continue;
            // Rescaled exports of one picture should group; identical files are
            // already the Duplicates tool's business.
            if (files.All(f => f.FullHash != null) &&
                files.Select(f => f.FullHash).Distinct().Count() == 1) continue;
            var ordered = files
                .OrderByDescending(f => f.Size)
                .ThenBy(f => f.OriginDateUtc)
                .ThenBy(f => f.Id)
                .ToList();
            groups.Add(new DuplicateGroup(ordered[0], ordered.Skip(1).ToList()));
        }

        return groups.OrderByDescending(g => g.Duplicates.Sum(d => d.Size)).ToList();
    }

    private static (int[] start, int[] width) Layout(int slices)
    {
        var start = new int[slices];
        var width = new int[slices];
        var at = 0;
        for (var i = 0; i < slices; i++)
        {
            width[i] = 64 / slices + (i < 64 % slices ? 1 : 0);
            start[i] = at;
            at += width[i];
        }
        return (start, width);
    }
}
