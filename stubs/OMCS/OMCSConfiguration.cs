// Stand-in for the outside multimedia server OMCS (not available here): only the members 010 calls;
// the configuration object handed to the factory. 010 sets nothing on it, so it holds nothing.
namespace OMCS
{
    public class OMCSConfiguration
    {
    }
}
