// Stand-in for the server's time singleton component: seconds of server time.
namespace ProjectM.Scripting;

public struct ServerTime
{
    public double Time;
}
