// Stand-in for the contest (duel / castle arena) component, with its state and its end events.
using Unity.Entities;

namespace ProjectM.Contest;

public struct ContestInstance
{
    public ContestState CurrentContestState;
    public int ActiveId;
    public double StartTime;
    public double StartDuration;
    public Entity Creator;

    public enum ContestState
    {
        Waiting,
        InProgress
    }

    public struct FinishedEvent
    {
        public int ContestId;
    }

    public struct CancelledEvent
    {
        public int ContestId;
    }
}
