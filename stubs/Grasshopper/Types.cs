// Stand-in for Grasshopper's goo wrappers (Grasshopper.Kernel.Types): a number and a wrapper of any object.
namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Unlike Grasshopper's, these classes derive from no GH_Goo base.
    /// </summary>
    public class GH_Number
    {
        public GH_Number() { }
        public GH_Number(double value) { Value = value; }
        public double Value { get; set; }
        public override string ToString() => Value.ToString();
    }

    public class GH_ObjectWrapper
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) { Value = value; }
        public object Value { get; set; }
        public override string ToString() => Value?.ToString() ?? "Null";
    }
}
