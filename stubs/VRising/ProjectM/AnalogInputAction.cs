// Stand-in for the game's analog input flags: which axis input an analog action reads.
namespace ProjectM;

[Flags]
public enum AnalogInputAction
{
    None = 0,
    Move = 0x1,
    Look = 0x2,
    CameraZoom = 0x10,
    HotbarScroll = 0x1000,
    MapZoom = 0x20000,
}
