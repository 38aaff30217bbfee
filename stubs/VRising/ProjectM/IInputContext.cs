// Stand-in for the game's input context interface: a layer of the input stack that takes input from the layers below it.
namespace ProjectM;

public interface IInputContext
{
}
