// Stand-in for Grasshopper's DataTree<T> (Grasshopper is not served by any registry here).
// Branches are kept sorted by path, as in Grasshopper; only the members the plug-in uses.
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;

namespace Grasshopper
{
    public class DataTree<T>
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new SortedList<GH_Path, List<T>>();

        public DataTree() { }

        public IList<GH_Path> Paths => _branches.Keys;

        public List<List<T>> Branches => _branches.Values.ToList();

        public int BranchCount => _branches.Count;

        public int DataCount => _branches.Values.Sum(b => b.Count);

        public GH_Path Path(int index) => _branches.Keys[index];

        public List<T> Branch(int index) => _branches.Values[index];

        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var list) ? list : null;

        public bool PathExists(GH_Path path) => _branches.ContainsKey(path);

        public void EnsurePath(GH_Path path)
        {
            if (!_branches.ContainsKey(path)) _branches.Add(path, new List<T>());
        }

        public void Add(T data) => Add(data, _branches.Count == 0 ? new GH_Path(0) : _branches.Keys[_branches.Count - 1]);

        public void Add(T data, GH_Path path)
        {
            EnsurePath(path);
            _branches[path].Add(data);
        }

        public void AddRange(IEnumerable<T> data) => AddRange(data, _branches.Count == 0 ? new GH_Path(0) : _branches.Keys[_branches.Count - 1]);

        public void AddRange(IEnumerable<T> data, GH_Path path)
        {
            EnsurePath(path);
            if (data != null) _branches[path].AddRange(data);
        }

        public void MergeTree(DataTree<T> other)
        {
            if (other == null) return;
            foreach (var path in other.Paths.ToList())
                AddRange(other.Branch(path).ToList(), path);
        }

        public List<T> AllData() => _branches.Values.SelectMany(b => b).ToList();

        public override string ToString() => $"Tree (Branches: {BranchCount}, Items: {DataCount})";
    }
}
