namespace MediaManager.Core;

/// <summary>Flat 512-D L2-normalized float32 matrix with exact top-k
/// cosine search by raw dot product. Invalidated by catalog.EmbeddingRevision
/// and the catalogue's embedding count.</summary>
public sealed class EmbeddingIndex
{
    public const int Dimensions = 512;

    private long[] _ids = Array.Empty<long>();
    private float[] _data = Array.Empty<float>();      // row-major, _ids.Length × Dimensions
    private long _loadedCount = -1;
    private string? _loadedRevision;                   // catalog.EmbeddingRevision; null = never loaded
    public int Count => _ids.Length;

    /// <summary>Refresh only on EmbeddingRevision or count change.</summary>
    public void Refresh(Catalog catalog)
    {
        var n = catalog.EmbeddingCount();
        var revision = catalog.EmbeddingRevision;
        if (n == _loadedCount && revision == _loadedRevision) return;
        var ids = new List<long>((int)n);
        var data = new float[n * Dimensions];
        var row = 0;
        foreach (var (id, v) in catalog.AllEmbeddings())
        {
            if (row >= n) break;                       // catalog grew mid-scan; next Refresh picks up the revision
            ids.Add(id);
            Array.Copy(v, 0, data, row * Dimensions, Dimensions);
            row++;
        }
        _ids = ids.ToArray();
        _data = data;
        _loadedCount = n;
        _loadedRevision = revision;
    }

    /// <summary>Exact top-k members with cosine at or above the floor,
    /// best first. Floor = max(minScore, bestScore − 0.06).</summary>
    public IReadOnlyList<(long Id, float Score)> Search(float[] query, int top, float minScore)
    {
        var scores = new float[_ids.Length];
        for (var i = 0; i < _ids.Length; i++)
        {
            float s = 0;
            var o = i * Dimensions;
            for (var k = 0; k < Dimensions; k++) s += _data[o + k] * query[k];
            scores[i] = s;
        }
        if (scores.Length == 0) return Array.Empty<(long, float)>();
        var floor = Math.Max(minScore, scores.Max() - 0.06f);
        return Enumerable.Range(0, _ids.Length)
            .Where(i => scores[i] >= floor)
            .OrderByDescending(i => scores[i])
            .Take(top)
            .Select(i => (_ids[i], scores[i]))
            .ToList();
    }

    // L2-normalize an embedding (returns new array).
    public static float[] Normalize(float[] v)
    {
        double sum = 0;
        foreach (var f in v) sum += f * f;
        var inv = sum > 0 ? (float)(1.0 / Math.Sqrt(sum)) : 1f;
        var o = new float[v.Length];
        for (var i = 0; i < v.Length; i++) o[i] = v[i] * inv;
        return o;
    }

}
