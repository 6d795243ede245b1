namespace PribeZa;

/// <summary>Small helpers over a loaded model's node tree.</summary>
internal static class RotationUtils
{
    /// <summary>How many parents each node has (a root is 0), indexed by node.</summary>
    public static int[] DepthOf(WorldVrmModel model)
    {
        var depth = new int[model.Nodes.Count];
        for (int i = 0; i < depth.Length; i++)
        {
            // The hop limit stops a broken file whose parents form a loop.
            for (int p = model.Nodes[i].Parent, hops = 0; p >= 0 && hops < depth.Length; p = model.Nodes[p].Parent, hops++)
                depth[i]++;
        }
        return depth;
    }
}
