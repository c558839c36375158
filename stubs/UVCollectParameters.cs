// Stand-in for the UVCollectParameters library: the collection-status param object a data vector carries.
namespace UVCollectParameters
{
    public class UVCollectStatus
    {
        public double BaselineValue1 { get; set; }
    }
}
