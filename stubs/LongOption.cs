// Stand-in for LORVIVIO.Base.OS.LongOption, the tools' long command-line option; Main only makes
// an empty array of them.
namespace LORVIVIO.Base.OS
{
    public class LongOption
    {
    }
}
