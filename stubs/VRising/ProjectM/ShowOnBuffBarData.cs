// Stand-in for the game's buff bar data: the entries a buff shows.
namespace ProjectM;

public sealed class ShowOnBuffBarData
{
    public List<ShowOnBuffBarEntry> Entries = [];
}
