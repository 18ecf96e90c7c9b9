// Stand-in for the framework's task manager: runs a piece of work on the thread pool; the identifier
// and description of whoever asked for it are taken and not used.
namespace Solribex.Framework.Modelo;

public static class TaskManager
{
    public static Task Run(Action trabalho, int id, string descricao) => Task.Run(trabalho);
}
